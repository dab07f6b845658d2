/*
 * Result contract for IWeibo calls: success receives the result and the context, failure receives
 * only the context.
 */
namespace Elravex.Social.Weibo.Base
{
    public interface IWeiboCallback
    {
        void OnWeiboSuccess(object result, object context);

        void OnWeiboFailed(object context);
    }
}
