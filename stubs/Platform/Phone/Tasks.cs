// Stand-in for the phone's launchers and choosers (Microsoft.Phone.Tasks): no store, mail app or
// system browser runs here, so each Show() tells what it was asked to the phone's host (the
// launcher prints it; a test reads it). The photo chooser waits for the user's pick: the path of a
// picture file (handed over as it is), or a cancel.
using System;
using System.Collections.Generic;
using System.IO;

namespace Platform
{
    internal static class TaskHost
    {
        /// <summary>
        /// Each task shown, as "TaskName key=value …", in order.
        /// </summary>
        internal static readonly List<string> Shown = new List<string>();

        internal static Action<string> TaskShown = text => Console.Error.WriteLine("[task] " + text);

        internal static void Show(string text)
        {
            lock (Shown)
                Shown.Add(text);
            TaskShown(text);
        }

        /// <summary>
        /// The chooser on the screen, waiting for its answer: a file's path, or null for a cancel.
        /// </summary>
        internal static Action<string> Chooser;

        /// <summary>
        /// The user's answer to the chooser on the screen (on the UI thread, as the phone gives it).
        /// </summary>
        internal static void Choose(string path)
        {
            var chooser = Chooser;
            Chooser = null;
            chooser(path);
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications = 1
    }

    public enum TaskResult
    {
        None,
        OK,
        Cancel
    }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; set; }
    }

    /// <summary>
    /// A task that answers: Show() asks, Completed brings the answer.
    /// </summary>
    public abstract class ChooserBase<TTaskEventArgs> where TTaskEventArgs : TaskEventArgs
    {
        public event EventHandler<TTaskEventArgs> Completed;

        public abstract void Show();

        internal void OnCompleted(TTaskEventArgs e)
        {
            if (Completed != null)
                Completed(this, e);
        }
    }

    public class PhotoResult : TaskEventArgs
    {
        public Stream ChosenPhoto { get; set; }
        public string OriginalFileName { get; set; }
    }

    public sealed class PhotoChooserTask : ChooserBase<PhotoResult>
    {
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public bool ShowCamera { get; set; }

        public override void Show()
        {
            Platform.TaskHost.Chooser = path => OnCompleted(path == null ? new PhotoResult { TaskResult = TaskResult.Cancel }
                : new PhotoResult { TaskResult = TaskResult.OK, ChosenPhoto = new MemoryStream(File.ReadAllBytes(path)), OriginalFileName = path });
            Platform.TaskHost.Show("PhotoChooserTask " + PixelWidth + "x" + PixelHeight + (ShowCamera ? " camera" : ""));
        }
    }

    public sealed class MarketplaceDetailTask
    {
        public MarketplaceContentType ContentType { get; set; } = MarketplaceContentType.Applications;
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            Platform.TaskHost.Show("MarketplaceDetailTask " + ContentType + " " + ContentIdentifier);
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            Platform.TaskHost.Show("MarketplaceReviewTask");
        }
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            Platform.TaskHost.Show("EmailComposeTask to=" + To + " subject=" + Subject + " body=" + Body);
        }
    }

    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Platform.TaskHost.Show("WebBrowserTask " + Uri);
        }
    }
}
