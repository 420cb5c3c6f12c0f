/*
 * What one device-interface arrival or removal tells its handlers: the interface path, in the form
 * DeviceEnumeration keeps, and the interface class.
 */
using System;

namespace HidTransaction
{
    public class HidConnectionEventArgs
    {
        public HidConnectionEventArgs(string instancePath, Guid classGuid)
        {
            InstancePath = instancePath;
            ClassGuid = classGuid;
        }

        public string InstancePath { get; }

        public Guid ClassGuid { get; }
    }
}
