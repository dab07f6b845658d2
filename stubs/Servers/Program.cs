// The start of the server replacements (dotnet run --project stubs/Servers): starts each on
// 127.0.0.1, points the phone's settings (under the same PHONE_ROOT) at them as a user would set
// them, so a launcher run after it reaches them, and waits until stopped (Ctrl+C or SIGTERM).
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Elravex.Utils;

namespace Elravex.Servers
{
    public static class Program
    {
        public static async Task Main()
        {
            await using (var videoParser = await VideoParserHost.StartAsync(WeiboServer.PagesFolder))
            await using (var weibo = await WeiboServer.StartAsync(videoParser.Address))
            await using (var siteList = await SiteListServer.StartAsync())
            {
                AppSetting.Instance.VideoParserScriptUrl = videoParser.ScriptUrl;
                Console.WriteLine("video parser helper host: " + videoParser.ScriptUrl);
                AppSetting.Instance.WeiboApiUrl = weibo.ApiUrl;
                AppSetting.Instance.WeiboUploadApiUrl = weibo.UploadApiUrl;
                AppSetting.Instance.WeiboOAuthUrl = weibo.OAuthUrl;
                Console.WriteLine("Weibo Open API: " + weibo.ApiUrl + ", " + weibo.UploadApiUrl + ", " + weibo.OAuthUrl);
                AppSetting.Instance.WeiboRecommendUrl = weibo.RecommendUrl;
                Console.WriteLine("recommended Weibo accounts: " + weibo.RecommendUrl);
                AppSetting.Instance.SiteListUrl = siteList.ListUrl;
                Console.WriteLine("web video sites' list: " + siteList.ListUrl);

                Console.WriteLine("The phone's settings point at these servers. Ctrl+C stops them.");
                var stopped = new TaskCompletionSource();
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.TrySetResult(); }))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.TrySetResult(); }))
                    await stopped.Task;
            }
        }
    }
}
