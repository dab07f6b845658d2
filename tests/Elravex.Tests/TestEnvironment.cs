using System;
using System.IO;
using System.Runtime.CompilerServices;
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
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("PHONE_ROOT"), "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
