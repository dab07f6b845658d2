namespace Elravex.Common
{
    /// <summary>
    /// 绑定菜单数据
    /// </summary>
    public class MenuData
    {
        /// <summary>
        /// 菜单显示的内容
        /// </summary>
        public string Title
        {
            get;
            set;
        }
        /// <summary>
        /// 菜单的标记
        /// </summary>
        public int Tag
        {
            // Tag has no meaning inside this class; the code that builds the menu decides what
            // each value stands for.
            get;
            set;
        }
    }
}
