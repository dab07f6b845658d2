/*
 * Kinds of share action; the last two names are aliases of Comment and Reply.
 */
namespace Elravex.Social.Weibo.Model
{
    public enum WeiboShareOpt
    {
        Post = 0,
        Repost = 1,
        Comment = 2,
        Reply = 3,

        Repost_Comment = Comment,
        CommentReply = Reply
    }
}
