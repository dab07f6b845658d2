namespace Elravex.Common
{
    /// <summary>
    /// 支持的下载目录类型
    /// </summary>
    public enum DownloadStoreType
    {
        /// <summary>
        /// SD 卡
        /// </summary>
        SDCard,
        /// <summary>
        /// Isolated Storage
        /// </summary>
        IsolatedStorage,

        ExternalStorage = SDCard,

        External = SDCard,
        Local = IsolatedStorage,
    }
}
