using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Elravex.LanreLin.Resources;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elravex.Tests
{
    /// <summary>
    /// Gives the run a phone of its own: an empty folder for the app's local storage.
    /// </summary>
    static class TestEnvironment
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string root = Path.Combine(Path.GetTempPath(), "elravex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("PHONE_ROOT", root);
            new Application();
            Utility.ResourceManager = AppResources.ResourceManager;
        }

        /// <summary>
        /// Runs the action on the UI thread, as the phone runs page code, and waits for it.
        /// </summary>
        internal static void OnUi(Action action)
        {
            Exception error = null;
            Deployment.Current.Dispatcher.Invoke(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
            });
            if (error != null)
                throw new Exception("On the UI thread: " + error.Message, error);
        }

        internal static T OnUi<T>(Func<T> func)
        {
            T result = default(T);
            OnUi(() => { result = func(); });
            return result;
        }

        internal static void WaitUntil(Func<bool> condition, string what, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!OnUi(condition))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Waited " + seconds + " s for " + what);
                Thread.Sleep(50);
            }
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("PHONE_ROOT"), "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            MakeTempFolder();
            return folder;
        }

        /// <summary>
        /// An app launched by an earlier test (StartTests) deleted the phone's temporary folder,
        /// which the run's one FileManager goes on naming; on the phone a new process makes it.
        /// </summary>
        internal static void MakeTempFolder()
        {
            Directory.CreateDirectory(Singleton<FileManager>.Instance.TempFolder);
        }
    }
}
