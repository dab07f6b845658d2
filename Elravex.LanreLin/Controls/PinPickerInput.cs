/*
 * A PIN entry popup that checks the four completed digits against the stored PIN through
 * ProtectHelper.IsPinCorrect. A match hides the control, raises InputCorrect and completes the
 * popup with Ok. A mismatch clears the entry and raises InputIncorrect, leaving the popup open for
 * another try. Cancel completes the popup only when IsUsedForChangePWD is set.
 */
using System;
using System.Windows;
using Coding4Fun.Toolkit.Controls;
using Elravex.Utils;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Elravex.LanreLin.Controls;
using Microsoft.Phone.Shell;
using Elravex.Utils.Extensions;
using Elravex.Utils.Security;
using Elravex.LanreLin.Resources;

namespace Elravex.LanreLin.Controls
{
    [TemplateVisualState(Name = "InputIncorrect", GroupName = "PinInputStates")]
    [TemplateVisualState(Name = "InputCorrect", GroupName = "PinInputStates")]
    public class PinPickerInput : PinPicker
    {
        /// <summary>
        /// When true, cancel closes the popup as Cancelled; when false, cancel only clears the
        /// digits.
        /// </summary>
        public Boolean IsUsedForChangePWD { get; set; }

        public event RoutedEventHandler InputCorrect;
        public event RoutedEventHandler InputIncorrect;

        public PinPickerInput()
        {
            this.DefaultStyleKey = typeof(PinPickerInput);
            this.IsUsedForChangePWD = false;
        }


        private void updateVisualState()
        {
            if (ProtectHelper.IsPinCorrect(PinValue))
            {
                this.GoToVisualState("InputCorrect");
                OnInputSuccess();
            }
            else
            {
                this.GoToVisualState("InputIncorrect");
                OnInputFail();
            }
        }

        private void OnInputFail()
        {
            // Clearing also empties PinValue and the stack, so the next four digits start a fresh
            // attempt.
            ClearMask();
            if (BottomTips != null)
            {
                BottomTips.Text = AppResources.PWDInputFail;
            }
            if (InputIncorrect != null)
            {
                InputIncorrect(this, new RoutedEventArgs());
            }
        }

        private void OnInputSuccess()
        {
            this.Visibility = Visibility.Collapsed;
            if (BottomTips != null)
            {
                BottomTips.Text = AppResources.PWDInputSuccess;
            }
            if (InputCorrect != null)
            {
                InputCorrect(this, new RoutedEventArgs());
            }
            // Completion comes last, after the tip and the InputCorrect event, and reports Ok with
            // the entered PinValue.
            this.OnCompleted(new PopUpEventArgs<string, PopUpResult>() 
            {
                Result = this.PinValue,
                PopUpResult = PopUpResult.Ok
            });
        }


        protected override void OnInputComplete()
        {
            // The base call builds PinValue, which updateVisualState then checks, so it must come
            // first.
            base.OnInputComplete();
            updateVisualState();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Makes the control visible again, since a successful entry collapses it.
            this.Visibility = Visibility.Visible;
            if (Title != null)
            {
                Title.Text = AppResources.PWDInputTitle;
            }
            
            if (BottomTips != null)
            {
                BottomTips.Text = AppResources.PWDInputTips;
            }
        }

        protected override void OnCancel()
        {
            base.OnCancel();
            if (IsUsedForChangePWD)
            {
                this.OnCompleted(new PopUpEventArgs<string, PopUpResult>()
                {
                    Result = this.PinValue,
                    PopUpResult = PopUpResult.Cancelled
                });
            }
        }
    }
}
