/*
 * Runs a test page through the text-driven Phone launcher: typed commands tap elements, press app
 * bar items and answer message boxes, and everything the screen shows is written to a StringWriter
 * the test searches afterwards. LauncherTestPage loads its XAML and binds it to a BoundModel, and
 * its handlers change that model, so the printed screen shows what each command did.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Elravex.Launcher;
using Microsoft.Phone.Controls;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// A page as the app's are: XAML, a view model, a list with an item template, a button that
    /// asks first, an app bar.
    /// </summary>
    public class LauncherTestPage : PhoneApplicationPage
    {
        readonly BoundModel _model = new BoundModel();

        public LauncherTestPage()
        {
            // The same relative URI is what the launcher navigates to; the DataContext is set
            // after loading so every binding gets the model.
            Application.LoadComponent(this, new Uri("/LauncherTestPage.xaml", UriKind.Relative));
            DataContext = _model;
        }

        void File_Tap(object sender, GestureEventArgs e)
        {
            // The sender's DataContext is the tapped item, so tapping "a.mp4" sets the title to
            // "played a.mp4".
            _model.Title = "played " + ((FrameworkElement)sender).DataContext;
        }

        void Add_Click(object sender, EventArgs e)
        {
            // Each press appends "new.mp4", which shows as [1] after the first item, [0] a.mp4.
            _model.Files.Add("new.mp4");
        }

        void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Only OK clears the list; Cancel leaves it as it was.
            if (MessageBox.Show("Clear the list?", "files", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                _model.Files.Clear();
        }
    }

    public class LauncherTests
    {
        [Fact]
        public void TypedCommandsTouchThePageAndTheScreenShowsWhatFollows()
        {
            // Saved and put back in finally, so what the run sets there does not outlast this
            // test.
            var messageBox = Platform.DialogHost.MessageBox;
            var output = new StringWriter();
            try
            {
                var phone = new Phone(output);
                phone.Launch(() =>
                {
                    var frame = new PhoneApplicationFrame();
                    Application.Current.RootVisual = frame;
                    return frame;
                }, new Uri("/LauncherTestPage.xaml", UriKind.Relative));
                // One command per line: tap a.mp4 in the Files list, press the bar's add item, tap
                // clear, answer OK to the message box, then go back, which closes the app.
                phone.Run(new StringReader("tap Files a.mp4\nbar add\ntap clear\nanswer ok\nback\n"));
            }
            finally
            {
                Platform.DialogHost.MessageBox = messageBox;
            }

            string screen = output.ToString();
            Assert.Contains("page /LauncherTestPage.xaml", screen);
            Assert.Contains("Status: \"played a.mp4\"", screen);
            Assert.Contains("[1] new.mp4", screen);
            Assert.Contains("message box: files: Clear the list?  [ok | cancel]", screen);
            Assert.EndsWith("the app closed" + Environment.NewLine, screen);
            // Only the screen after the last "> answer ok" is searched; no "[0]" there means the
            // list was empty after OK.
            string afterAnswer = screen.Substring(screen.LastIndexOf("> answer ok", StringComparison.Ordinal));
            Assert.DoesNotContain("[0]", afterAnswer);
        }
    }
}
