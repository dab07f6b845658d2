/*
 * Reads the app's content scale factor on every get and maps it to a Resolutions value.
 */
using System.Windows;

namespace Elravex.Utils
{
    public static class ResolutionHelper
    {
        /// <summary>
        /// The screen's class by its scale factor: 100 % WVGA, 160 % WXGA, 150 % 720p, 225 % 1080p.
        /// </summary>
        public static Resolutions CurrentResolution
        {
            get
            {
                switch (Application.Current.Host.Content.ScaleFactor)
                {
                    case 100:
                        return Resolutions.WVGA;
                    case 160:
                        return Resolutions.WXGA;
                    case 150:
                        return Resolutions.HD720p;
                    // Any factor other than 100, 160 or 150 lands here, not only 225, so 200 also
                    // gives HD1080p.
                    default:
                        return Resolutions.HD1080p;
                }
            }
        }
    }
}
