// Stand-in for the phone's battery (Windows.Phone.Devices.Power): this machine's battery charge,
// or a full one when it runs on mains.
using System.IO;
using System.Linq;

namespace Windows.Phone.Devices.Power
{
    public sealed class Battery
    {
        static readonly Battery _default = new Battery();

        public static Battery GetDefault()
        {
            return _default;
        }

        public int RemainingChargePercent
        {
            get
            {
                const string supplies = "/sys/class/power_supply";
                var capacity = Directory.Exists(supplies)
                    ? Directory.GetDirectories(supplies, "BAT*").Select(d => Path.Combine(d, "capacity")).FirstOrDefault(File.Exists)
                    : null;
                return capacity == null ? 100 : int.Parse(File.ReadAllText(capacity).Trim());
            }
        }
    }
}
