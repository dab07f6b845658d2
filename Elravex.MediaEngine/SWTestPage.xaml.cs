/*
 * Test page hosting one player engine: on arrival it stops the media info parser, keeps the screen
 * awake and loads the current play item, and on departure it stops playback and restores both.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.MediaEngine.Controls;
using Elravex.MediaEngine.Interface;
using Elravex.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Elravex.MediaEngine
{
    public partial class SWTestPage : PhoneApplicationPage
    {
        private readonly IMediaPlayerEngine engine = new AVPlayerEngine();

        public SWTestPage()
        {
            InitializeComponent();

            // Bindings in the page's XAML resolve against the engine's properties.
            this.DataContext = this.engine;

            this.RenderContainer.Content = this.engine.InternalRenderUI;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            this.engine.stop();

            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;

            // Restarted here because OnNavigatedTo stopped it, so the two handlers must stay
            // paired.
            var parser = Singleton<MediaInfoParser>.Instance;

            parser.Start();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            var parser = Singleton<MediaInfoParser>.Instance;
            parser.Stop();

            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;

            // Assumes the loader already holds a play object; a null one would throw here.
            var play_object = MediaPlayerLoader.PlayObject;

            this.engine.setSource(play_object.CurrentItem);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.BubbleContainer.CreateBubble( );
        }
    }
}
