// Stand-ins for the phone's device services: SD cards (Microsoft.Phone.Storage; this machine has
// none), the device's identity (Windows.Phone.System.Analytics, Microsoft.Phone.Info) and the
// store's licence (Microsoft.Xna.Framework.GamerServices.Guide, which answers trial).
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Phone.Storage
{
    public sealed class ExternalStorageDevice
    {
        public string RootFolderPath { get; internal set; }
    }

    public static class ExternalStorage
    {
        public static Task<IEnumerable<ExternalStorageDevice>> GetExternalStorageDevicesAsync()
        {
            return Task.FromResult<IEnumerable<ExternalStorageDevice>>(new List<ExternalStorageDevice>());
        }
    }
}

namespace Windows.Phone.System.Analytics
{
    public static class HostInformation
    {
        /// <summary>
        /// An id of this machine that stays the same between runs.
        /// </summary>
        public static string PublisherHostId
        {
            get
            {
                const string machineId = "/etc/machine-id";
                return global::System.IO.File.Exists(machineId) ? global::System.IO.File.ReadAllText(machineId).Trim() : global::System.Environment.MachineName;
            }
        }
    }
}

namespace Microsoft.Phone.Info
{
    using System;

    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            switch (propertyName)
            {
                case "DeviceName":
                    return Environment.MachineName;
                case "DeviceManufacturer":
                    return "Linux";
                case "ApplicationWorkingSetLimit":
                case "DeviceTotalMemory":
                    return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                case "ApplicationCurrentMemoryUsage":
                    return Environment.WorkingSet;
                default:
                    throw new ArgumentOutOfRangeException("propertyName");
            }
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        /// <summary>
        /// The store answers that the app runs as a trial. Only SimulateTrialMode, which a test
        /// sets itself, answers otherwise.
        /// </summary>
        public static bool IsTrialMode
        {
            get { return SimulateTrialMode ?? true; }
        }

        public static bool? SimulateTrialMode { get; set; }
    }
}
