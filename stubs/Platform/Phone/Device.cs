// Stand-ins for the phone's device services: SD cards (Microsoft.Phone.Storage; this machine has
// none, and only a test's own call puts one in), the device's identity (Windows.Phone.System.Analytics, Microsoft.Phone.Info) and the
// store's licence (Microsoft.Xna.Framework.GamerServices.Guide, which answers trial).
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Phone.Storage
{
    public sealed class ExternalStorageFolder
    {
        public string Path { get; internal set; }
    }

    public sealed class ExternalStorageDevice
    {
        public ExternalStorageFolder RootFolder { get; internal set; }
    }

    public static class ExternalStorage
    {
        static ExternalStorageDevice _card;

        /// <summary>
        /// A test's own call: a card whose root is the given folder is put in; null takes it out.
        /// </summary>
        internal static void InsertCard(string rootPath)
        {
            _card = rootPath == null ? null : new ExternalStorageDevice { RootFolder = new ExternalStorageFolder { Path = rootPath } };
        }

        public static Task<IEnumerable<ExternalStorageDevice>> GetExternalStorageDevicesAsync()
        {
            var cards = new List<ExternalStorageDevice>();
            if (_card != null)
                cards.Add(_card);
            return Task.FromResult<IEnumerable<ExternalStorageDevice>>(cards);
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
                case "ApplicationWorkingSetLimit":
                    return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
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

namespace Microsoft.Phone.Info
{
    using System;

    public static class DeviceStatus
    {
        public static long ApplicationCurrentMemoryUsage
        {
            get { return Environment.WorkingSet; }
        }

        public static long ApplicationPeakMemoryUsage
        {
            get { return System.Diagnostics.Process.GetCurrentProcess().PeakWorkingSet64; }
        }

        public static long ApplicationMemoryUsageLimit
        {
            get { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
        }

        public static long DeviceTotalMemory
        {
            get { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
        }
    }
}

namespace Microsoft.Devices.Radio
{
    using System;

    public enum RadioPowerMode
    {
        On,
        Off
    }

    public class RadioDisabledException : Exception
    {
    }

    /// <summary>
    /// This machine has no FM radio: it is off, and stays off.
    /// </summary>
    public sealed class FMRadio
    {
        static readonly FMRadio _instance = new FMRadio();

        public static FMRadio Instance { get { return _instance; } }

        public RadioPowerMode PowerMode
        {
            get { return RadioPowerMode.Off; }
            set
            {
                if (value == RadioPowerMode.On)
                    throw new RadioDisabledException();
            }
        }
    }
}

namespace Microsoft.Phone.Shell
{
    using System;
    using System.Collections.Generic;

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; } = new PhoneApplicationService();

        /// <summary>
        /// Kept while the app runs and when it is deactivated, lost when it is closed.
        /// </summary>
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Whether the screen may lock when the user leaves the phone alone; this machine has no
        /// lock screen, so it is only kept.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        /// <summary>
        /// The app's life as the phone's host (the launcher) moves it: started, sent away,
        /// brought back, closed.
        /// </summary>
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            if (Launching != null)
                Launching(this, new LaunchingEventArgs());
        }

        internal void RaiseActivated(bool isApplicationInstancePreserved)
        {
            if (Activated != null)
                Activated(this, new ActivatedEventArgs { IsApplicationInstancePreserved = isApplicationInstancePreserved });
        }

        internal void RaiseDeactivated()
        {
            if (Deactivated != null)
                Deactivated(this, new DeactivatedEventArgs());
        }

        internal void RaiseClosing()
        {
            if (Closing != null)
                Closing(this, new ClosingEventArgs());
        }
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
        public bool IsApplicationInstancePreserved { get; internal set; }
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }
}
