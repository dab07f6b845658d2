using Elravex.LanreLin.Resources;

namespace Elravex.LanreLin
{
    /// <summary>
    /// Gives the XAML access to the app's strings (App.xaml's resource "LocalizedStrings").
    /// </summary>
    public class LocalizedStrings
    {
        private static AppResources _localizedResources = new AppResources();

        public AppResources LocalizedResources { get { return _localizedResources; } }
    }
}
