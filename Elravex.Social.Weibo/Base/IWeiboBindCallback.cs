/*
 * Callback that reports the result of an account bind as a single flag.
 */
namespace Elravex.Social.Weibo.Base
{
    public interface IWeiboBindCallback
    {
        void OnBindCompleted(bool success);
    }
}
