namespace Elravex.LanreLin
{
    /// <summary>
    /// Default is 0, so an unset value reads as Default.
    /// </summary>
    public enum BrowserType :int
    {
        /// <summary>
        /// 默认浏览器
        /// </summary>
        Default=0,
        /// <summary>
        /// 网盘
        /// </summary>
        WangPan=1,

        Normal=Default,
    }
}
