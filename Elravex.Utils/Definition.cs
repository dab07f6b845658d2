/*
 * Declares shared enumerations for screen class, seek mode, theme and app type; several members
 * are aliases that share another member's underlying value.
 */
namespace Elravex.Utils
{
    /// <summary>
    /// Screen classes ordered from the smallest resolution to the largest.
    /// </summary>
    public enum Resolutions
    {
        /// <summary>
        /// Values run 0 to 3, so numeric comparisons follow the size order.
        /// </summary>
        WVGA,
        WXGA,
        HD720p,
        HD1080p
    }

    public enum SeekPolicy
    {
        SeekByPercent,
        SeekBySeconds,

        /// <summary>
        /// All these aliases equal SeekByPercent, so switches and comparisons treat them as one
        /// value.
        /// </summary>
        Percent = SeekByPercent,
        Rate = SeekByPercent,
        ByRateAuto = SeekByPercent,

        Precent = SeekByPercent,
        Second = SeekBySeconds
    }

    public enum AppTheme
    {
        Dark,
        Light
    }

    public enum AppType
    {
        None,
        LanreLin,
        LanreLinLite,
        LanreLinPro,
        ElravexVideo,
        ElravexVideoPro,

        /// <summary>
        /// Aliases reuse existing values: Free and PhoneA both equal LanreLin, which is 1 because
        /// None takes 0.
        /// </summary>
        PhoneA = LanreLin,
        PhoneC = ElravexVideo,

        Pro = LanreLinPro,

        Application = LanreLin,
        Free = LanreLin,
        Pro2 = ElravexVideoPro
    }
}
