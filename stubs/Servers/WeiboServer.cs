// Replacement for the Sina Weibo Open API v2, which can't be had: api.weibo.com/2/ (here /2/),
// upload.api.weibo.com/2/ (here /upload/2/) and the sign-in at api.weibo.com/oauth2/ (here
// /oauth2/), on 127.0.0.1. Users, statuses, comments, favourites, friendships, short links and
// tokens are kept in memory, seeded from weibo.json; posting, reposting, commenting, following,
// favouriting and deleting change them. Links in a status's text become http://t.cn/ short links;
// a link to the video pages' host (WeiboPages/, served by VideoParserHost) counts as a video.
// It also serves the player's list of recommended accounts (api.player.example/json/
// recommend_videoweibo.json): the seeded users named under "recommended", as they are now.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Elravex.Servers
{
    /// <summary>
    /// An in-memory imitation of the Sina Weibo Open API v2 and its OAuth2 sign-in on 127.0.0.1.
    /// The constructor seeds users, statuses, favourites and comments from the embedded weibo.json,
    /// and Map registers the routes. Each API route passes through Api, which merges query and form
    /// parameters, resolves the access token to a user and runs its handler under the single _gate
    /// lock. Handlers read and change the shared lists, so posts, reposts, comments, follows and
    /// deletions show in later calls until the process ends.
    /// </summary>
    public sealed class WeiboServer : IAsyncDisposable
    {
        sealed class User
        {
            public long Id;
            public string Name;
            public string Avatar;
            public HashSet<long> Following = new HashSet<long>();
            public List<long> Favorites = new List<long>();
        }

        sealed class Status
        {
            public long Id;
            public long UserId;
            public string Text;
            public DateTimeOffset CreatedAt;
            public long RetweetedId;
            public string Picture;
            public bool Deleted;
        }

        sealed class Comment
        {
            public long Id;
            public long StatusId;
            public long UserId;
            public string Text;
            public DateTimeOffset CreatedAt;
            public long ReplyId;
        }

        sealed class ApiError : Exception
        {
            public readonly int Status;
            public readonly int Code;

            public ApiError(int status, int code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }
        }

        /// <summary>
        /// One request: its parameters (query and form), its uploaded files and the user whose
        /// token it carries.
        /// </summary>
        sealed class Call
        {
            public Dictionary<string, string> Params;
            public IFormFileCollection Files;
            public User Me;

            public string Text(string name)
            {
                string value;
                if (!Params.TryGetValue(name, out value) || value.Length == 0)
                    throw new ApiError(400, 10016, "miss required parameter (" + name + ")");
                return value;
            }

            public long Long(string name)
            {
                long value;
                if (!long.TryParse(Text(name), out value))
                    throw new ApiError(400, 10017, "parameter (" + name + ")'s value invalid");
                return value;
            }

            public int Int(string name, int defaultValue)
            {
                return Params.ContainsKey(name) ? (int)Long(name) : defaultValue;
            }
        }

        static readonly Regex LinkPattern = new Regex(@"https?://[^\s""<>]+");
        const string ShortPrefix = "http://t.cn/";
        const int TokenSeconds = 30 * 24 * 3600;

        readonly object _gate = new object();
        readonly Dictionary<long, User> _users = new Dictionary<long, User>();
        readonly List<Status> _statuses = new List<Status>();
        readonly List<Comment> _comments = new List<Comment>();
        readonly Dictionary<string, string> _shortLinks = new Dictionary<string, string>();
        readonly Dictionary<string, byte[]> _pictures = new Dictionary<string, byte[]>();
        readonly Dictionary<string, long> _codes = new Dictionary<string, long>();
        readonly Dictionary<string, KeyValuePair<long, DateTimeOffset>> _tokens = new Dictionary<string, KeyValuePair<long, DateTimeOffset>>();
        readonly Dictionary<string, long> _refreshTokens = new Dictionary<string, long>();
        readonly List<long> _recommended = new List<long>();
        readonly string _pagesAddress;
        long _nextStatusId = 3800000000000001;
        long _nextCommentId = 4100000000000001;
        int _nextKey;
        WebApplication _app;

        /// <summary>
        /// The folder of the pages the seeded statuses link to, for VideoParserHost to serve.
        /// </summary>
        public static string PagesFolder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "WeiboPages"); }
        }

        /// <summary>
        /// The account signed in on the sign-in page (the first seeded user); 0: the user refuses.
        /// </summary>
        public long SignInUser { get; set; }

        public string Address
        {
            get { return _app.Urls.First(); }
        }

        /// <summary>
        /// What AppSetting.WeiboApiUrl, WeiboUploadApiUrl and WeiboOAuthUrl are set to.
        /// </summary>
        public string ApiUrl { get { return Address + "/2/"; } }
        public string UploadApiUrl { get { return Address + "/upload/2/"; } }
        public string OAuthUrl { get { return Address + "/oauth2/"; } }

        /// <summary>
        /// What AppSetting.WeiboRecommendUrl is set to.
        /// </summary>
        public string RecommendUrl { get { return Address + "/json/recommend_videoweibo.json"; } }

        WeiboServer(string pagesAddress)
        {
            _pagesAddress = pagesAddress.TrimEnd('/');
            JsonDocument seed;
            using (var stream = typeof(WeiboServer).Assembly.GetManifestResourceStream("weibo.json"))
                seed = JsonDocument.Parse(stream);
            foreach (var u in seed.RootElement.GetProperty("users").EnumerateArray())
            {
                var user = new User { Id = u.GetProperty("id").GetInt64(), Name = u.GetProperty("screen_name").GetString() };
                user.Avatar = _pagesAddress + "/weibo/avatar.png";
                user.Following.UnionWith(u.GetProperty("following").EnumerateArray().Select(f => f.GetInt64()));
                _users.Add(user.Id, user);
                if (SignInUser == 0)
                    SignInUser = user.Id;
            }
            _recommended.AddRange(seed.RootElement.GetProperty("recommended").EnumerateArray().Select(r => r.GetInt64()));
            var seeded = seed.RootElement.GetProperty("statuses").EnumerateArray().ToList();
            var start = DateTimeOffset.Now.AddHours(-seeded.Count);
            foreach (var s in seeded)
            {
                JsonElement value;
                var status = Post(_users[s.GetProperty("user").GetInt64()], s.GetProperty("text").GetString().Replace("{pages}", _pagesAddress));
                status.CreatedAt = start = start.AddHours(1);
                if (s.TryGetProperty("retweet", out value))
                    status.RetweetedId = _statuses[value.GetInt32()].Id;
                if (s.TryGetProperty("favorited_by", out value))
                    foreach (var f in value.EnumerateArray())
                        _users[f.GetInt64()].Favorites.Add(status.Id);
                if (s.TryGetProperty("comments", out value))
                    foreach (var c in value.EnumerateArray())
                        AddComment(_users[c.GetProperty("user").GetInt64()], status, c.GetProperty("text").GetString(), 0).CreatedAt = status.CreatedAt.AddMinutes(_comments.Count);
            }
        }

        public static async Task<WeiboServer> StartAsync(string videoPagesAddress, int port = 0)
        {
            var server = new WeiboServer(videoPagesAddress);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add("http://127.0.0.1:" + port);
            server._app = app;
            server.Map();
            await app.StartAsync();
            return server;
        }

        public ValueTask DisposeAsync()
        {
            return _app.DisposeAsync();
        }

        void Map()
        {
            Api("GET", "/2/statuses/home_timeline.json", c => Page(c, "statuses",
                Timeline(c, s => s.UserId == c.Me.Id || c.Me.Following.Contains(s.UserId)), s => StatusJson(s, c.Me)));
            Api("GET", "/2/statuses/user_timeline.json", c =>
            {
                var user = c.Params.ContainsKey("uid") || c.Params.ContainsKey("screen_name") ? FindUser(c) : c.Me;
                return Page(c, "statuses", Timeline(c, s => s.UserId == user.Id), s => StatusJson(s, c.Me));
            });
            Api("GET", "/2/statuses/repost_timeline.json", c =>
            {
                var status = FindStatus(c.Long("id"));
                return Page(c, "reposts", Timeline(c, s => s.RetweetedId == status.Id), s => StatusJson(s, c.Me));
            });
            Api("GET", "/2/comments/show.json", c =>
            {
                var status = FindStatus(c.Long("id"));
                return Page(c, "comments", _comments.Where(m => m.StatusId == status.Id).Reverse(), m => CommentJson(m, c.Me));
            });
            Api("GET", "/2/favorites.json", c => Page(c, "favorites",
                Enumerable.Reverse(c.Me.Favorites).Select(id => _statuses.First(s => s.Id == id)).Where(s => !s.Deleted), s => new Dictionary<string, object> { { "status", StatusJson(s, c.Me) } }));
            Api("GET", "/2/users/show.json", c => UserJson(FindUser(c), c.Me));
            Api("GET", "/2/friendships/show.json", c =>
            {
                User source = FindUser(c.Long("source_id")), target = FindUser(c.Long("target_id"));
                return new Dictionary<string, object> { { "source", Relation(source, target) }, { "target", Relation(target, source) } };
            });
            Api("GET", "/2/short_url/expand.json", c => new Dictionary<string, object>
            {
                { "urls", c.Text("url_short").Split(',').Select(url =>
                    {
                        string code = url.StartsWith(ShortPrefix, StringComparison.Ordinal) ? url.Substring(ShortPrefix.Length) : url, target;
                        bool known = _shortLinks.TryGetValue(code, out target);
                        return new Dictionary<string, object> { { "url_short", url }, { "url_long", known ? target : "" }, { "type", known && IsVideoPage(target) ? 1 : 0 }, { "result", known } };
                    }).ToList() }
            });
            Api("POST", "/2/friendships/create.json", c =>
            {
                var user = FindUser(c);
                if (user == c.Me || !c.Me.Following.Add(user.Id))
                    throw new ApiError(403, 20506, "already followed");
                return UserJson(user, c.Me);
            });
            Api("POST", "/2/friendships/destroy.json", c =>
            {
                var user = FindUser(c);
                if (!c.Me.Following.Remove(user.Id))
                    throw new ApiError(403, 20522, "not followed");
                return UserJson(user, c.Me);
            });
            Api("POST", "/2/statuses/update.json", c => StatusJson(Post(c.Me, c.Text("status")), c.Me));
            Api("POST", "/upload/2/statuses/upload.json", c =>
            {
                var pic = c.Files.GetFile("pic");
                if (pic == null || pic.Length == 0)
                    throw new ApiError(400, 10016, "miss required parameter (pic)");
                var status = Post(c.Me, c.Text("status"));
                var bytes = new MemoryStream();
                pic.CopyTo(bytes);
                _pictures[status.Id.ToString()] = bytes.ToArray();
                status.Picture = Address + "/pic/" + status.Id;
                return StatusJson(status, c.Me);
            });
            Api("POST", "/2/statuses/repost.json", c =>
            {
                var original = FindStatus(c.Long("id"));
                string text;
                var status = Post(c.Me, c.Params.TryGetValue("status", out text) && text.Length > 0 ? text : "Repost");
                status.RetweetedId = original.RetweetedId != 0 ? original.RetweetedId : original.Id;
                return StatusJson(status, c.Me);
            });
            Api("POST", "/2/statuses/destroy.json", c =>
            {
                var status = FindStatus(c.Long("id"));
                if (status.UserId != c.Me.Id)
                    throw new ApiError(403, 20112, "not your own status");
                var json = StatusJson(status, c.Me);
                status.Deleted = true;
                return json;
            });
            Api("POST", "/2/comments/create.json", c => CommentJson(AddComment(c.Me, FindStatus(c.Long("id")), c.Text("comment"), 0), c.Me));
            Api("POST", "/2/comments/reply.json", c =>
            {
                var status = FindStatus(c.Long("id"));
                var replied = FindComment(c.Long("cid"));
                if (replied.StatusId != status.Id)
                    throw new ApiError(400, 20206, "the comment is not on this status");
                return CommentJson(AddComment(c.Me, status, c.Text("comment"), replied.Id), c.Me);
            });
            Api("POST", "/2/comments/destroy.json", c =>
            {
                var comment = FindComment(c.Long("cid"));
                if (comment.UserId != c.Me.Id && FindStatus(comment.StatusId).UserId != c.Me.Id)
                    throw new ApiError(403, 20112, "not your own comment");
                _comments.Remove(comment);
                return CommentJson(comment, c.Me);
            });
            Api("POST", "/2/favorites/create.json", c =>
            {
                var status = FindStatus(c.Long("id"));
                if (c.Me.Favorites.Contains(status.Id))
                    throw new ApiError(403, 20704, "already favorited");
                c.Me.Favorites.Add(status.Id);
                return new Dictionary<string, object> { { "status", StatusJson(status, c.Me) } };
            });
            Api("POST", "/2/favorites/destroy.json", c =>
            {
                var status = FindStatus(c.Long("id"));
                if (!c.Me.Favorites.Remove(status.Id))
                    throw new ApiError(403, 20705, "not favorited");
                return new Dictionary<string, object> { { "status", StatusJson(status, c.Me) } };
            });
            _app.MapGet("/pic/{id}", (string id) =>
            {
                byte[] bytes;
                lock (_gate)
                    return _pictures.TryGetValue(id, out bytes) ? Results.Bytes(bytes, "image/jpeg") : Results.NotFound();
            });
            _app.MapGet("/json/recommend_videoweibo.json", () =>
            {
                lock (_gate)
                    return Results.Json(new Dictionary<string, object>
                    {
                        { "sina_recommend_user", _recommended.Select(id => _users[id]).Select(u => new Dictionary<string, object>
                            { { "avatar", u.Avatar }, { "name", u.Name }, { "followers_count", _users.Values.Count(f => f.Following.Contains(u.Id)).ToString() } }).ToList() }
                    });
            });
            // This answers at once with a redirect carrying a code for SignInUser, with no sign-in
            // page. It checks only that client_id and redirect_uri are present. Weibo's own
            // authorize page asks the user to log in and refuses an app key or redirect address
            // the app has not registered.
            _app.MapGet("/oauth2/authorize", (HttpContext ctx) =>
            {
                string redirect = ctx.Request.Query["redirect_uri"];
                if (string.IsNullOrEmpty(ctx.Request.Query["client_id"]) || string.IsNullOrEmpty(redirect))
                    return Error(ctx, new ApiError(400, 21323, "invalid_request"));
                redirect += redirect.Contains('?') ? "&" : "?";
                lock (_gate)
                {
                    if (SignInUser == 0)
                        return Results.Redirect(redirect + "error=access_denied&error_code=21330");
                    string code = NewKey("code");
                    _codes[code] = SignInUser;
                    return Results.Redirect(redirect + "code=" + code);
                }
            });
            // Only grant_type and the code or refresh token are read here. client_id,
            // client_secret and redirect_uri are ignored, whereas Weibo's access_token call
            // requires the app's key and secret. Each code or refresh token works once, because
            // Remove takes it out of its table.
            _app.MapPost("/oauth2/access_token", async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                string grant = form["grant_type"], key = grant == "refresh_token" ? form["refresh_token"] : form["code"];
                long uid;
                lock (_gate)
                {
                    var issued = grant == "refresh_token" ? _refreshTokens : grant == "authorization_code" ? _codes : null;
                    if (issued == null || key == null || !issued.Remove(key, out uid))
                        return Error(ctx, new ApiError(400, 21325, "invalid_grant"));
                    string token = NewKey("token"), refresh = NewKey("refresh");
                    _tokens[token] = new KeyValuePair<long, DateTimeOffset>(uid, DateTimeOffset.Now.AddSeconds(TokenSeconds));
                    _refreshTokens[refresh] = uid;
                    return Results.Json(new Dictionary<string, object>
                    {
                        { "access_token", token }, { "remind_in", TokenSeconds.ToString() }, { "expires_in", TokenSeconds },
                        { "uid", uid.ToString() }, { "refresh_token", refresh }
                    });
                }
            });
        }

        /// <summary>
        /// Maps an API call: reads its parameters, checks its access token and answers the
        /// handler's JSON, or the error JSON of a refused call.
        /// </summary>
        void Api(string method, string path, Func<Call, object> handler)
        {
            // No call limit is applied here, unlike Weibo, which limits calls per token and app.
            _app.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
            {
                var call = new Call { Params = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()) };
                if (ctx.Request.HasFormContentType)
                {
                    var form = await ctx.Request.ReadFormAsync();
                    foreach (var field in form)
                        call.Params[field.Key] = field.Value.ToString();
                    call.Files = form.Files;
                }
                try
                {
                    lock (_gate)
                    {
                        string token;
                        KeyValuePair<long, DateTimeOffset> issued;
                        if (!call.Params.TryGetValue("access_token", out token) || !_tokens.TryGetValue(token, out issued))
                            throw new ApiError(401, 21332, "invalid_access_token");
                        if (issued.Value < DateTimeOffset.Now)
                            throw new ApiError(401, 21327, "expired_token");
                        call.Me = _users[issued.Key];
                        return Results.Json(handler(call));
                    }
                }
                catch (ApiError error)
                {
                    return Error(ctx, error);
                }
            });
        }

        static IResult Error(HttpContext ctx, ApiError error)
        {
            return Results.Json(new Dictionary<string, object>
            {
                { "error", error.Message }, { "error_code", error.Code }, { "request", ctx.Request.Path.Value }
            }, statusCode: error.Status);
        }

        string NewKey(string kind)
        {
            return kind + "-" + (++_nextKey) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        static object Page<T>(Call c, string name, IEnumerable<T> items, Func<T, object> json)
        {
            var all = items.ToList();
            int count = c.Int("count", 20), page = c.Int("page", 1);
            return new Dictionary<string, object>
            {
                { name, all.Skip((page - 1) * count).Take(count).Select(json).ToList() }, { "total_number", all.Count }
            };
        }

        /// <summary>
        /// The statuses that match, newest first; with feature=3 only those that link a video.
        /// </summary>
        IEnumerable<Status> Timeline(Call c, Func<Status, bool> match)
        {
            bool videos = c.Params.ContainsKey("feature") && c.Params["feature"] == "3";
            return Enumerable.Reverse(_statuses).Where(s => !s.Deleted && match(s) && (!videos || LinksVideo(s)));
        }

        bool LinksVideo(Status s)
        {
            var retweeted = s.RetweetedId == 0 ? null : _statuses.First(r => r.Id == s.RetweetedId);
            return Regex.Matches(s.Text, Regex.Escape(ShortPrefix) + "([0-9A-Za-z]+)").Cast<Match>()
                .Any(m => _shortLinks.ContainsKey(m.Groups[1].Value) && IsVideoPage(_shortLinks[m.Groups[1].Value]))
                || (retweeted != null && !retweeted.Deleted && LinksVideo(retweeted));
        }

        bool IsVideoPage(string url)
        {
            return url.StartsWith(_pagesAddress + "/", StringComparison.OrdinalIgnoreCase);
        }

        Status Post(User user, string text)
        {
            text = LinkPattern.Replace(text, m =>
            {
                if (m.Value.StartsWith(ShortPrefix, StringComparison.Ordinal))
                    return m.Value;
                // Codes are numbered from the count of links already shortened, in hex: the first
                // link gets w1, the sixteenth gets w10. Such links expand only through this
                // server's short_url/expand.json. A real t.cn link resolves on t.cn itself, where
                // these codes mean nothing.
                string code = "w" + (_shortLinks.Count + 1).ToString("x");
                _shortLinks[code] = m.Value;
                return ShortPrefix + code;
            });
            var status = new Status { Id = _nextStatusId++, UserId = user.Id, Text = text, CreatedAt = DateTimeOffset.Now };
            _statuses.Add(status);
            return status;
        }

        Comment AddComment(User user, Status status, string text, long replyId)
        {
            var comment = new Comment { Id = _nextCommentId++, StatusId = status.Id, UserId = user.Id, Text = text, CreatedAt = DateTimeOffset.Now, ReplyId = replyId };
            _comments.Add(comment);
            return comment;
        }

        Status FindStatus(long id)
        {
            var status = _statuses.FirstOrDefault(s => s.Id == id && !s.Deleted);
            if (status == null)
                throw new ApiError(400, 20101, "target weibo does not exist");
            return status;
        }

        Comment FindComment(long id)
        {
            var comment = _comments.FirstOrDefault(m => m.Id == id);
            if (comment == null)
                throw new ApiError(400, 20201, "target comment does not exist");
            return comment;
        }

        User FindUser(long id)
        {
            User user;
            if (!_users.TryGetValue(id, out user))
                throw new ApiError(400, 20003, "user does not exists");
            return user;
        }

        /// <summary>
        /// The user a call names by uid, else by screen_name.
        /// </summary>
        User FindUser(Call c)
        {
            if (c.Params.ContainsKey("uid") && c.Long("uid") != 0)
                return FindUser(c.Long("uid"));
            string name = c.Text("screen_name");
            var user = _users.Values.FirstOrDefault(u => u.Name == name);
            if (user == null)
                throw new ApiError(400, 20003, "user does not exists");
            return user;
        }

        /// <summary>
        /// Sina's date form, "Tue May 31 17:46:55 +0800 2011", in Beijing time.
        /// </summary>
        static string Date(DateTimeOffset time)
        {
            time = time.ToOffset(TimeSpan.FromHours(8));
            return time.ToString("ddd MMM dd HH:mm:ss ", CultureInfo.InvariantCulture) + "+0800 " + time.ToString("yyyy", CultureInfo.InvariantCulture);
        }

        Dictionary<string, object> UserJson(User u, User viewer)
        {
            return new Dictionary<string, object>
            {
                { "id", u.Id }, { "idstr", u.Id.ToString() }, { "screen_name", u.Name }, { "name", u.Name },
                { "profile_image_url", u.Avatar }, { "avatar_large", u.Avatar }, { "following", viewer.Following.Contains(u.Id) },
                { "followers_count", _users.Values.Count(f => f.Following.Contains(u.Id)) }
            };
        }

        static Dictionary<string, object> Relation(User user, User other)
        {
            return new Dictionary<string, object>
            {
                { "id", user.Id }, { "screen_name", user.Name }, { "following", user.Following.Contains(other.Id) }, { "followed_by", other.Following.Contains(user.Id) }
            };
        }

        /// <summary>
        /// A deleted status keeps only its id, time and a notice: no user.
        /// </summary>
        Dictionary<string, object> StatusJson(Status s, User viewer)
        {
            var json = new Dictionary<string, object> { { "id", s.Id }, { "idstr", s.Id.ToString() }, { "created_at", Date(s.CreatedAt) } };
            if (s.Deleted)
            {
                json["text"] = "This status has been deleted by its author.";
                json["deleted"] = "1";
                return json;
            }
            json["text"] = s.Text;
            json["user"] = UserJson(_users[s.UserId], viewer);
            json["reposts_count"] = _statuses.Count(r => r.RetweetedId == s.Id && !r.Deleted);
            json["comments_count"] = _comments.Count(m => m.StatusId == s.Id);
            json["favorited"] = viewer.Favorites.Contains(s.Id);
            if (s.Picture != null)
                json["thumbnail_pic"] = s.Picture;
            if (s.RetweetedId != 0)
                json["retweeted_status"] = StatusJson(_statuses.First(r => r.Id == s.RetweetedId), viewer);
            return json;
        }

        Dictionary<string, object> CommentJson(Comment m, User viewer)
        {
            var json = new Dictionary<string, object>
            {
                { "id", m.Id }, { "idstr", m.Id.ToString() }, { "created_at", Date(m.CreatedAt) }, { "text", m.Text }, { "user", UserJson(_users[m.UserId], viewer) }
            };
            var replied = _comments.FirstOrDefault(r => r.Id == m.ReplyId);
            if (replied != null)
                json["reply_comment"] = new Dictionary<string, object> { { "id", replied.Id }, { "text", replied.Text }, { "user", UserJson(_users[replied.UserId], viewer) } };
            return json;
        }
    }
}
