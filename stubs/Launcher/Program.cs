// Stand-in for the phone that starts the app (the phone and its shell can't be had here): reads
// the app's WMAppManifest.xml, creates the app on the UI thread as the phone does, raises
// Launching and opens the manifest's start page, then shows the current page as text and takes
// the user's touches and keys as typed lines (see Phone.cs and README.md).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Elravex.LanreLin;

namespace Elravex.Launcher
{
    public static class Program
    {
        public static int Main()
        {
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml"));
            var app = manifest.Descendants("App").First();
            string startPage = (string)manifest.Descendants("DefaultTask").First().Attribute("NavigationPage");
            Console.WriteLine((string)app.Attribute("Title") + " " + (string)app.Attribute("Version") + ". Commands: " + Phone.Help);

            var phone = new Phone(Console.Out);
            phone.Launch(CreateApp, new Uri("/" + startPage, UriKind.Relative));
            phone.Run(Console.In);
            // The phone ends the app's process when the app closes, with the threads left running
            // in it (the browser's script thread is not a background one).
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// The app: made on the UI thread, it gives the frame that shows its pages.
        /// </summary>
        static PhoneApplicationFrame CreateApp()
        {
            new App();
            return App.RootFrame;
        }
    }
}
