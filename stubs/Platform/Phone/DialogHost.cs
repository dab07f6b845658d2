// Part of the phone stand-in: what the phone shows over the app — message boxes, dialogs and
// toasts. The launcher shows them and answers them from what the user types; a test answers them
// itself. With neither, a message box answers OK and the text goes to the error stream.
using System;
using System.Windows;
using Microsoft.Phone.Controls;

namespace Platform
{
    internal static class DialogHost
    {
        internal static Func<string, string, MessageBoxButton, MessageBoxResult> MessageBox = (text, caption, button) =>
        {
            Console.Error.WriteLine("[message] " + caption + " " + text);
            return MessageBoxResult.OK;
        };

        internal static Action<CustomMessageBox> CustomMessageBoxShown = box => Console.Error.WriteLine("[dialog] " + box.Caption + " " + box.Message);

        internal static Action<string> Toast = text => Console.Error.WriteLine("[toast] " + text);
    }
}

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public sealed class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Platform.DialogHost.MessageBox(messageBoxText, caption, button);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    // The Windows Phone Toolkit's CustomMessageBox: shown without blocking; the answer comes as
    // the Dismissing and Dismissed events.
    public enum CustomMessageBoxResult
    {
        LeftButton,
        RightButton,
        None
    }

    public class DismissingEventArgs : EventArgs
    {
        internal DismissingEventArgs(CustomMessageBoxResult result)
        {
            Result = result;
        }

        public CustomMessageBoxResult Result { get; private set; }
        public bool Cancel { get; set; }
    }

    public class DismissedEventArgs : EventArgs
    {
        internal DismissedEventArgs(CustomMessageBoxResult result)
        {
            Result = result;
        }

        public CustomMessageBoxResult Result { get; private set; }
    }

    public class CustomMessageBox : System.Windows.Controls.ContentControl
    {
        static int _shownCount;

        /// <summary>
        /// Whether any custom message box is on the screen.
        /// </summary>
        public static bool IsShown
        {
            get { return _shownCount > 0; }
        }

        public string Title { get; set; }
        public string Caption { get; set; }
        public string Message { get; set; }
        public object LeftButtonContent { get; set; }
        public object RightButtonContent { get; set; }
        public bool IsFullScreen { get; set; }
        public bool HideAppBar { get; set; } = true;
        public bool IsOpened { get; private set; }

        public event EventHandler<DismissingEventArgs> Dismissing;
        public event EventHandler<DismissedEventArgs> Dismissed;

        public void Show()
        {
            IsOpened = true;
            _shownCount++;
            SetLive(true);
            Platform.DialogHost.CustomMessageBoxShown(this);
        }

        public void Dismiss()
        {
            Dismiss(CustomMessageBoxResult.None);
        }

        public void Dismiss(CustomMessageBoxResult result, bool useTransitions)
        {
            Dismiss(result);
        }

        /// <summary>
        /// The user's answer: a button, or None for the back key.
        /// </summary>
        internal void Dismiss(CustomMessageBoxResult result)
        {
            var dismissing = new DismissingEventArgs(result);
            if (Dismissing != null)
                Dismissing(this, dismissing);
            if (dismissing.Cancel)
                return;
            if (IsOpened)
            {
                IsOpened = false;
                _shownCount--;
                SetLive(false);
            }
            if (Dismissed != null)
                Dismissed(this, new DismissedEventArgs(result));
        }
    }
}
