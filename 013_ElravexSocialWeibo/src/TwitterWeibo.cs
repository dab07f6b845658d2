using Newtonsoft.Json;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.Social.Weibo.Data;

namespace Elravex.Social.Weibo
{
    public class TwitterWeibo : BaseWeibo
    {
        /// <summary>
        /// Shared instance created at type load; the public constructor still lets callers make
        /// more.
        /// </summary>
        internal static readonly TwitterWeibo instance = new TwitterWeibo();

        public static TwitterWeibo GetInstance() { return instance; }

        public TwitterWeibo()
            : base(WeiboAccountType.Twitter)
        { }
    }
}
