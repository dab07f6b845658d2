/*
 * Chooses where playback of a media source starts, based on the app's play-history setting.
 */
using Elravex.MediaEngine.Interface;
using Elravex.Utils;
using Elravex.Common;

namespace Elravex.MediaEngine.Utils
{
    public static  class IMediaSourceExtension
    {
        /// <summary>
        /// NonContinue always starts at 0. ContinueMedia restarts music at 0 and keeps
        /// StartupPosition for other media. Any other mode keeps StartupPosition.
        /// </summary>
        public static double GetStartPosHistoryMode(this IMediaSource source)
        {
            double waitPlayPos = source.StartupPosition;
            switch (AppSetting.Instance.PlayHistoryMode)
            {
                case PlayingHistoryMode.NonContinue:
                    waitPlayPos = 0;
                    break;
                case PlayingHistoryMode.ContinueMedia:
                    if (source.IsMusic)
                        waitPlayPos = 0;
                    break;
            }
            return waitPlayPos;
        }
    }
}
