/*
 * Builds the application lists the settings app shows. Create() takes the Start-menu shortcuts of
 * all users and of the current user, resolves each to its target and keeps the executables that
 * exist, one per path, named as the Start menu names them and ordered by that name. Create(paths)
 * describes exactly the given executables, named by their file description or else their file
 * name. Every entry carries its icon as base64 PNG, "" when none can be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ReferenceSource;
using Sytemex.ErrorCollector;

namespace AppSearch
{
    public class AppInfoListCreation : IAppInfoListCreation
    {
        private readonly IErrorLogger log;

        public AppInfoListCreation(IErrorLogger logger)
        {
            log = logger;
        }

        public IReadOnlyList<AppInfo> Create()
        {
            var options = new EnumerationOptions() { RecurseSubdirectories = true, IgnoreInaccessible = true };
            var shortcuts = new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu }
                .Select(Environment.GetFolderPath)
                .Where(Directory.Exists)
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*.lnk", options))
                .Select(link => (Path.GetFileNameWithoutExtension(link), ResolveShortcut(link)));

            return SelectApplications(shortcuts)
                .Select(app => new AppInfo() { name = app.name, path = app.path, icon = GetIcon(app.path) })
                .ToList();
        }

        public IReadOnlyList<AppInfo> Create(IReadOnlyList<string> appPaths)
        {
            return appPaths
                .Select(path => new AppInfo() { name = GetName(path), path = path, icon = GetIcon(path) })
                .ToList();
        }

        /// <summary>
        /// Keeps the shortcuts whose target is an existing .exe, the first one for each path (paths
        /// compared without regard to case), ordered by name.
        /// </summary>
        internal static IReadOnlyList<(string name, string path)> SelectApplications(IEnumerable<(string name, string target)> shortcuts)
        {
            return shortcuts
                .Where(s => s.target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(s.target))
                .DistinctBy(s => s.target, StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s.name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The file description of the executable, or its file name without extension when it has
        /// none or cannot be read.
        /// </summary>
        internal static string GetName(string path)
        {
            try
            {
                var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description.Trim();
                }
            }
            catch (Exception e) when (e is FileNotFoundException || e is ArgumentException)
            {
                // The file name below still names it.
            }

            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// The target path of a shell shortcut through the shell's automation object; "" when it
        /// cannot be read.
        /// </summary>
        private string ResolveShortcut(string link)
        {
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
                return (string)shell.CreateShortcut(link).TargetPath ?? string.Empty;
            }
            catch (Exception e)
            {
                log.LogWarning($"[AppInfoListCreation] {link}: {e.Message}", nameof(ResolveShortcut));
                return string.Empty;
            }
        }

        private string GetIcon(string path)
        {
            try
            {
                return AppIcon.ToBase64Png(path);
            }
            catch (Exception e)
            {
                log.LogWarning($"[AppInfoListCreation] {path}: {e.Message}", nameof(GetIcon));
                return string.Empty;
            }
        }
    }
}
