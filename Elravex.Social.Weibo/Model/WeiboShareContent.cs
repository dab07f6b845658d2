/*
 * Carries one share request: target account type, operation, text, message and comment ids, and an
 * image path.
 */
namespace Elravex.Social.Weibo.Model
{
    public class WeiboShareContent
    {
        public WeiboAccountType AccountType { get; set; }

        public WeiboShareOpt ShareOpt { get; set; }

        public string Message { get; set; }

        public ulong WeiboId { get; set; }

        public ulong CommentId { get; set; }

        public string ImagePath { get; set; }
    }
}
