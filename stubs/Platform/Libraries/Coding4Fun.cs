// Stand-in for the Coding4Fun toolkit's ToastPrompt and PopUp (a phone-only library): the toast's
// text goes to whatever shows the phone's dialogs (see Phone/DialogHost.cs); a pop-up is a
// templated control that tells its end through Completed. Shown on its own, it opens over the page
// in a popup and closes when it completes; hidden before that, it tells Cancelled.
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Coding4Fun.Toolkit.Controls
{
    public enum PopUpResult
    {
        Cancelled,
        NoResponse,
        UserDismissed,
        Ok
    }

    public class PopUpEventArgs<T, TPopUpResult> : EventArgs
    {
        public T Result { get; set; }
        public TPopUpResult PopUpResult { get; set; }
    }

    public abstract class PopUp<T, TPopUpResult> : Control
    {
        /// <summary>
        /// Whether the pop-up takes the back key itself (the phone's page then doesn't hear it).
        /// </summary>
        public bool IsBackKeyOverride { get; set; }

        public event EventHandler<PopUpEventArgs<T, TPopUpResult>> Completed;

        Popup _popup;

        public bool IsOpen
        {
            get { return _popup != null && _popup.IsOpen; }
        }

        public void Show()
        {
            _popup = new Popup { Child = this };
            _popup.IsOpen = true;
        }

        public void Hide()
        {
            if (IsOpen)
                OnCompleted(new PopUpEventArgs<T, TPopUpResult> { PopUpResult = (TPopUpResult)(object)PopUpResult.Cancelled });
        }

        public virtual void OnCompleted(PopUpEventArgs<T, TPopUpResult> result)
        {
            if (_popup != null)
                _popup.IsOpen = false;
            if (Completed != null)
                Completed(this, result);
        }
    }

    public class ToastPrompt
    {
        public string Message { get; set; }
        public int MillisecondsUntilHidden { get; set; }
        public Brush Background { get; set; }

        public void Show()
        {
            Platform.DialogHost.Toast(Message);
        }
    }
}
