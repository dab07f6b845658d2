/*
 * A PIN setup popup that asks for the same four digits twice and stores them only if both passes
 * match. _firstInput and _secondInput record the passes. updateVisualState chooses the state from
 * which passes are filled and whether they match, and each step's handler clears the keypad for
 * the next entry. A match stores the PIN through ProtectHelper.StorePin and completes the popup
 * with Ok, while a mismatch resets both passes so that entry starts over. Cancel always completes
 * the popup as Cancelled.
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
    [TemplateVisualState(Name = "FirstInput", GroupName = "PinSetupStates")]
    [TemplateVisualState(Name = "SecondInput", GroupName = "PinSetupStates")]
    [TemplateVisualState(Name = "InputCorrect", GroupName = "PinInputStates")]
    [TemplateVisualState(Name = "InputIncorrect", GroupName = "PinInputStates")]
    public class PinPickerSetup : PinPicker
    {
        /// <summary>
        /// An empty value means that pass has not been entered yet; string.IsNullOrEmpty on these
        /// fields selects the current step.
        /// </summary>
        private String _firstInput;
        private String _secondInput;

        public PinPickerSetup()
        {
            this.DefaultStyleKey = typeof(PinPickerSetup);
            _firstInput = string.Empty;
            _secondInput = string.Empty;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _firstInput = string.Empty;
            _secondInput = string.Empty;

            if (Title != null)
            {
                Title.Text = AppResources.PWDSetupTitle;
            }
            // With both passes empty, this puts the control in the FirstInput state and shows the
            // first-pass tip.
            updateVisualState();
        }

        protected override void OnInputComplete()
        {
            base.OnInputComplete();
            // The first completion fills _firstInput and moves to SecondInput; the next completion
            // fills _secondInput and leads to the comparison below.
            if (string.IsNullOrEmpty(_firstInput))
            {
                _firstInput = this.PinValue;
            }
            else
            {
                _secondInput = this.PinValue;
            }
            updateVisualState();
        }

        private void updateVisualState()
        {
            if (string.IsNullOrEmpty(_firstInput))
            {
                this.GoToVisualState("FirstInput");
                OnFirstInput();
            }
            else if (string.IsNullOrEmpty(_secondInput))
            {
                this.GoToVisualState("SecondInput");
                OnSecondInput();
            }
            else if (_firstInput.Equals(_secondInput))
            {
                this.GoToVisualState("InputCorrect");
                OnSetupSuccess();
            }
            else
            {
                this.GoToVisualState("InputIncorrect");
                OnsetupFailed();
            }
        }

        private void OnsetupFailed()
        {
            // Both passes are emptied, so the next completed entry counts as a new first pass; the
            // failure tip stays until then.
            this.ClearMask();
            _firstInput = string.Empty;
            _secondInput = string.Empty;
            if (BottomTips!=null)
            {
                BottomTips.Text = AppResources.PWDSetupFail;
            }
        }

        private void OnSetupSuccess()
        {
            // The PIN is stored before ClearMask empties PinValue.
            ProtectHelper.StorePin(this.PinValue);
            ClearMask();
            if (BottomTips != null)
            {
                BottomTips.Text = AppResources.PWDSetupSuccess;
            }
            this.OnCompleted(new PopUpEventArgs<string, PopUpResult>()
            {
                Result = this.PinValue,
                PopUpResult = PopUpResult.Ok
            });
        }

        private void OnSecondInput()
        {
            ClearMask();
            if (BottomTips != null)
            {
                BottomTips.Text = AppResources.PWDSetupSecondTips;
            }
        }

        private void OnFirstInput()
        {
            ClearMask();
           
            if (BottomTips != null)
            {
                BottomTips.Text = AppResources.PWDSetupFisrtTips;
            }
        }

        /// <summary>
        /// Unlike PinPickerInput, cancel here always closes the popup, with no flag to check.
        /// </summary>
        protected override void OnCancel()
        {
            base.OnCancel();
            this.OnCompleted(new PopUpEventArgs<string, PopUpResult>()
            {
                Result = this.PinValue,
                PopUpResult = PopUpResult.Cancelled
            });
        }
    }
}
