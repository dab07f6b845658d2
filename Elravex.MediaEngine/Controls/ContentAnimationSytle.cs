namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// Names the directions used to animate content in and out.
    /// </summary>
    public enum ContentAnimationSytle
    {
        /// <summary>
        /// 从左到右显示
        /// </summary>
        SlideLeftIn,

        /// <summary>
        /// 从左到右消失
        /// </summary>
        SlideLeftOut,
    }

}
