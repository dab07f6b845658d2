/*
 * A four-digit PIN keypad popup that the Input and Setup subclasses build on. Template buttons
 * under KeyBoardContainer feed keyboard_click, which sends digits to _inputStack and handles the
 * cancel and backspace tags, while changePWDMask shows one mask per stored digit. When the fourth
 * digit arrives, a background thread waits half a second and then, on the UI dispatcher, calls the
 * virtual OnInputComplete. Its base version builds PinValue, and the overrides check or store it.
 * OnApplyTemplate must run before input works, because it collects the buttons and masks and
 * clears any earlier input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Coding4Fun.Toolkit.Controls;
using Elravex.Utils;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Text;
using Elravex.LanreLin.Controls;
using Microsoft.Phone.Shell;
using Elravex.Utils.Extensions;
using System.Threading;

namespace Elravex.LanreLin.Controls
{
    [TemplatePart(Name = "KeyBoardContainer", Type = typeof(Panel))]
    [TemplatePart(Name = "RootLayout", Type = typeof(Panel))]
    [TemplatePart(Name = "MaskContainer", Type = typeof(Panel))]
    public class PinPicker : PopUp<String, PopUpResult>
    {
        /// <summary>
        /// Number of digits a PIN holds; digits beyond it are dropped, and reaching it starts
        /// completion.
        /// </summary>
        public const int PIN_COUNT = 4;
        /// <summary>
        /// Button Tag value that keyboard_click treats as backspace; it and Cancel_TAG lie outside
        /// 0–9, so they cannot be mistaken for digits.
        /// </summary>
        public const int BACKSPACE_TAG = 999;
        public const int Cancel_TAG = 998;
        /// <summary>
        /// Prefix of the mask TextBlock names; changePWDMask appends 1-based positions, so the
        /// template's masks are matched as PassWordMask1 to PassWordMask4.
        /// </summary>
        public const String PASSWORD_MASK = "PassWordMask";

        public static readonly DependencyProperty PinValueProperty =
           DependencyProperty.Register("PinValue", typeof(String), typeof(PinPicker),
           new PropertyMetadata(string.Empty, OnPinValueChanged));

        private static void OnPinValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
        }

        public String PinValue
        {
            get
            {
                return GetValue(PinValueProperty) as String;
            }
            set
            {
                SetValue(PinValueProperty, value);
            }
        }

        public static readonly DependencyProperty IsFullScreenProperty =
       DependencyProperty.Register("IsFullScreen", typeof(Boolean), typeof(PinPicker),
       new PropertyMetadata(false, OnIsFullScreenPropertyChanged));

        public Boolean IsFullScreen
        {
            get { return (Boolean)GetValue(IsFullScreenProperty); }
            set { SetValue(IsFullScreenProperty, value); }
        }

        /// <summary>
        /// Stretches the control vertically when full screen and otherwise aligns it to the top.
        /// </summary>
        private static void OnIsFullScreenPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PinPicker control = (PinPicker)obj;
            if ((Boolean)e.NewValue)
            {
                control.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            }
            else
            {
                control.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            }
        }


        public IList<Button> Keyboards { get; private set; }
        public IList<TextBlock> PasswordMasks { get; private set; }

        public Panel MaskContainer { get; private set; }
        public Panel KeyBoardContainer { get; private set; }
        public FrameworkElement Root { get; private set; }
        public TextBlock Title { get; private set; }
        public TextBlock TopTips { get; private set; }
        public TextBlock BottomTips { get; private set; }

        public PinPicker()
        {
            this.DefaultStyleKey = typeof(PinPicker);
            this.IsBackKeyOverride = true;
        }

        public override void OnApplyTemplate()
        {
            // Unhooks the buttons of any previous template, so that re-applying the template does
            // not leave old buttons wired to this control.
            if (Keyboards != null && Keyboards.Count() > 0)
            {
                foreach (Button button in Keyboards)
                {
                    button.Click -= new RoutedEventHandler(keyboard_click);
                }
            }

            base.OnApplyTemplate();
            this.Title = this.GetTemplateChild("Title") as TextBlock;
            this.TopTips = this.GetTemplateChild("TopTips") as TextBlock;
            this.BottomTips = this.GetTemplateChild("BottomTips") as TextBlock;
            this.Root = this.GetTemplateChild("RootLayout") as FrameworkElement;
            this.MaskContainer = this.GetTemplateChild("MaskContainer") as Panel;
            this.KeyBoardContainer = this.GetTemplateChild("KeyBoardContainer") as Panel;

            if (KeyBoardContainer != null)
            {
                // Only Buttons returned by GetVisualChildren of KeyBoardContainer are collected;
                // each needs a Tag, since keyboard_click calls ToString on it.
                Keyboards = this.KeyBoardContainer.GetVisualChildren().OfType<Button>().ToList();
            }
            if (MaskContainer != null)
            {
                // Each mask is the TextBlock child of a Border in MaskContainer; its Name decides
                // which digit position it stands for.
                PasswordMasks = this.MaskContainer.GetVisualChildren().OfType<Border>().Select(b =>
                {
                    return b.Child as TextBlock;
                }).ToList();
            }

            if (Keyboards != null && Keyboards.Count() > 0)
            {
                foreach (Button button in Keyboards)
                {
                    button.Click += new RoutedEventHandler(keyboard_click);
                }
            }
            if (PasswordMasks != null && PasswordMasks.Count() > 0)
            {
                foreach (var mask in PasswordMasks)
                {
                    mask.Visibility = Visibility.Collapsed;
                }
            }

            // Each template application starts from an empty entry.
            _inputStack.Clear();
        }

        private void keyboard_click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                // The Tag holds 0–9 for a digit or one of the two tag constants; any other parsed
                // value falls through with no action.
                var key = Utility.ParseInt(button.Tag.ToString());
                if (key >= 0 && key <= 9)
                {
                    OnInputPin(key);
                    return;
                }
                if (key == Cancel_TAG)
                {
                    OnCancel();
                    return;
                }
                if (key == BACKSPACE_TAG)
                {
                    OnBackSpace();
                    return;
                }
            }
        }

        /// <summary>
        /// Digits entered so far, with the latest on top; its Count decides how many masks are
        /// visible.
        /// </summary>
        protected readonly Stack<int> _inputStack = new Stack<int>();

        /// <summary>
        /// True from the fourth digit until the delayed completion runs on the UI thread; backspace
        /// is ignored meanwhile, so the digits being completed stay intact.
        /// </summary>
        private bool _completionPending;

        private void OnInputPin(int number)
        {
            // A further digit pressed before completion clears the stack is dropped.
            if (_inputStack.Count >= PIN_COUNT)
            {
                return;
            }
            _inputStack.Push(number);
            changePWDMask();
            if (_inputStack.Count >= PIN_COUNT)
            {
                _completionPending = true;
                // The half-second delay lets the fourth mask show before the PIN is handled.
                new Thread(InputComplete).Start();
            }
        }

        private void InputComplete()
        {
            Thread.Sleep(500);
            // UI elements and dependency properties must be touched on the dispatcher thread, so
            // the rest runs through BeginInvoke.
            this.Dispatcher.BeginInvoke(() =>
            {
                _completionPending = false;
                OnInputComplete();
            });
        }

        protected virtual void OnInputComplete()
        {
            var sb = new StringBuilder();
            // Enumerating a Stack yields the latest push first, so entering 1, 2, 3, 4 gives
            // "4321"; both subclasses check or store this same string.
            foreach (var v in _inputStack)
            {
                sb.Append(v);
            }
            PinValue = sb.ToString();
        }

        protected virtual void OnCancel()
        {
            ClearMask();
        }

        private void OnBackSpace()
        {
            if (_completionPending)
            {
                return;
            }
            if (_inputStack.Count > 0)
            {
                _inputStack.Pop();
            }
            changePWDMask();
        }

        /// <summary>
        /// Resets the digits, PinValue and all masks together; the subclasses call it between
        /// passes and after failures.
        /// </summary>
        protected void ClearMask()
        {
            this._inputStack.Clear();
            PinValue = string.Empty;
            changePWDMask();
        }

        private void changePWDMask()
        {
            if (PasswordMasks != null)
            {
                List<String> names = new List<string>();
                // For Count = 2 this builds PassWordMask1 and PassWordMask2, so those two masks
                // show and the rest collapse.
                for (int i = 1; i <= _inputStack.Count; i++)
                {
                    names.Add(String.Format("{0}{1}", PASSWORD_MASK, i));
                }

                foreach (var mask in PasswordMasks)
                {
                    if (names.Contains(mask.Name))
                    {
                        mask.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        mask.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

    }
}
