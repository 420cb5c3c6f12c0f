/*
 * Lists applications for the settings app's per-application settings, each with its name, path
 * and icon.
 */
using System.Collections.Generic;
using ReferenceSource;

namespace AppSearch
{
    public interface IAppInfoListCreation
    {
        /// <summary>
        /// The installed applications a user can pick.
        /// </summary>
        IReadOnlyList<AppInfo> Create();

        /// <summary>
        /// One entry for each of the given executables, in their order.
        /// </summary>
        IReadOnlyList<AppInfo> Create(IReadOnlyList<string> appPaths);
    }
}
