/*
 * Names the social network an account belongs to; SinaWeibo is an alias with the same value as
 * Sina.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Elravex.Social.Weibo.Model
{
    public enum WeiboAccountType
    {
        Sina = 1001,
        Tencent = 1002,
        Facebook = 1003,
        Twitter = 1004,

        SinaWeibo = Sina
    }
}
