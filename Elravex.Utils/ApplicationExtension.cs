using System.Windows;

namespace Elravex.Utils
{
    public static class ApplicationExtension
    {
        /// <summary>
        /// Ends the app at once, without Closing (the phone's Application.Terminate).
        /// </summary>
        public static void Quit(this Application application)
        {
            application.Terminate();
        }
    }
}
