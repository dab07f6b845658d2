// Stand-in for the phone's launchers and choosers (Microsoft.Phone.Tasks): no store, mail app or
// system browser runs here, so each Show() tells what it was asked to the phone's host (the
// launcher prints it; a test reads it).
using System;
using System.Collections.Generic;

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
