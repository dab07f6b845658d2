using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;

namespace Elravex.Social.Weibo
{
    /// <summary>
    /// Connector registered under WeiboAccountType.Tencent; all behaviour comes from BaseWeibo.
    /// </summary>
    public class TencentWeibo : BaseWeibo
    {
        /// <summary>
        /// Created once at type load; GetInstance always returns this same object.
        /// </summary>
        internal static readonly TencentWeibo instance = new TencentWeibo();
        public static TencentWeibo GetInstance()
        {
            return instance;
        }

        public TencentWeibo()
            : base(WeiboAccountType.Tencent)
        {
        }
    }
}
