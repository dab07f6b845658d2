namespace Elravex.Common
{
    /// <summary>
    /// 播放记录的选项
    /// </summary>
    public enum PlayingHistoryMode
    {
        /// <summary>
        /// 不记录播放记录
        /// </summary>
        None,
        /// <summary>
        /// 既记录音频播放的记录，也记录视频播放的记录
        /// </summary>
        Both,
        /// <summary>
        /// 只记录视频播放记录
        /// </summary>
        OnlyVideo,

        NonContinue = None,
        ContinueMedia = OnlyVideo,

        VideoAndMusic = Both,
    }
}
