/*
 * Implements a full-screen text editor for bubble text, hosted inside a CustomMessageBox that Show
 * opens. While the control is loaded it replaces the page's application bar with delete, done and
 * speak buttons, and it puts the old bar back when unloaded. Typing updates WordCount, where
 * Latin-range characters count as half. When the box closes, messageBox_Dismissed compares the
 * text with the snapshot taken in Show and then either commits it through InputCompleteAction,
 * asks whether to save it, or asks whether to delete the bubble.
 */
using Elravex.Utils;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Windows.Phone.Speech.Recognition;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Elravex.MediaEngine.Controls
{
    public partial class BubbleTextInput : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Bound remaining-count text; its default "140" matches kMaxWord, so an empty box shows
        /// the full allowance.
        /// </summary>
        public static readonly DependencyProperty WordCountProperty =
            DependencyProperty.Register("WordCount", typeof(string), typeof(BubbleTextInput),
            new PropertyMetadata("140"));

        #endregion

        #region Public Property

        public string WordCount
        {
            get { return (string)GetValue(WordCountProperty); }
            set { SetValue(WordCountProperty, value); }
        }

        public string Text
        {
            get { return InputBox.Text; }
            // Setting the text also moves the caret to the end, so the user keeps typing after
            // existing or appended text.
            set
            {
                InputBox.Text = value;
                InputBox.SelectionStart = InputBox.Text.Length;
            }
        }

        public Bubble EditTarget { get; set; }

        public Action<string> InputCompleteAction { get; set; }

        /// <summary>
        /// The box is held weakly, so every use first checks TryGetTarget and does nothing if the
        /// box is gone.
        /// </summary>
        public WeakReference<CustomMessageBox> PopupHost { get; set; }

        #endregion

        #region Member

        public const int kMaxWord = 140;

        /// <summary>
        /// Page application bar saved on Loaded and restored on Unloaded.
        /// </summary>
        private IApplicationBar _beforeAppBar;

        /// <summary>
        /// Snapshot of Text taken in Show; Dismissed acts only if the text now differs from it.
        /// </summary>
        private string _lastInputText = string.Empty;

        #endregion

        #region Constructor

        public BubbleTextInput()
        {
            this.InitializeComponent();

            Singleton<Log>.Instance.WriteLog("-- BubbleTextInput create instance {0}.", this.GetHashCode());
        }

        ~BubbleTextInput()
        {
            Singleton<Log>.Instance.WriteLog("-- BubbleTextInput destroy instance {0}.", this.GetHashCode());
        }

        #endregion

        #region Private Methods

        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Can go negative once the text is over the limit, for example showing "-3".
            WordCount = (kMaxWord - GetLength(InputBox.Text)).ToString();
        }

        /// <summary>
        /// Counts characters below 256 as half and all others as one, then floors the sum. For
        /// example, "hello" gives 2.5, which floors to 2 and shows "138", while "a" followed by one
        /// CJK character gives 1.5, which floors to 1.
        /// </summary>
        private int GetLength(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            double wordCount = 0;

            foreach (char c in text.ToCharArray())
            {
                if (c < 256)
                {
                    wordCount += 0.5;
                }
                else
                {
                    ++wordCount;
                }
            }

            return (int)Math.Floor(wordCount);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("-- BubbleTextInput loaded.");

            InputBox.Focus();

            var deleteBtn = new ApplicationBarIconButton(new Uri("Asserts/delete.png", UriKind.Relative));
            deleteBtn.Text = Utility.GetResourcesString("DeleteName");
            deleteBtn.Click += deleteBtn_Click;

            var doneBtn = new ApplicationBarIconButton(new Uri("Asserts/check.png", UriKind.Relative));
            doneBtn.Text = Utility.GetResourcesString("YesName");
            doneBtn.Click += doneBtn_Click;

            var speakBtn = new ApplicationBarIconButton(new Uri("Asserts/microphone.png", UriKind.Relative));
            speakBtn.Text = Utility.GetResourcesString("SpeechMenu");
            speakBtn.Click += speakBtn_Click;

            ApplicationBar appBar = new ApplicationBar();
            appBar.Buttons.Add(deleteBtn);
            appBar.Buttons.Add(doneBtn);
            appBar.Buttons.Add(speakBtn);

            // The page is looked up at load time, so the bar is swapped on whatever page is
            // showing then.
            var root = Application.Current.RootVisual as PhoneApplicationFrame;
            var currentPage = root.Content as PhoneApplicationPage;
            _beforeAppBar = currentPage.ApplicationBar;
            currentPage.ApplicationBar = appBar;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("-- BubbleTextInput unloaded.");

            var root = Application.Current.RootVisual as PhoneApplicationFrame;
            var currentPage = root.Content as PhoneApplicationPage;
            currentPage.ApplicationBar = _beforeAppBar;
        }

        private async void speakBtn_Click(object sender, System.EventArgs e)
        {
            try
            {
                var speechUI = new SpeechRecognizerUI();
                var availableRecognizers = InstalledSpeechRecognizers.All;
                // Picks a recognizer whose language exactly matches the current culture name, such
                // as "en-US", and falls back to the device default.
                var recognizers = availableRecognizers.Where(recognizerInfo => recognizerInfo.Language == CultureInfo.CurrentCulture.Name);
                if (recognizers.Count() > 0)
                {
                    speechUI.Recognizer.SetRecognizer(recognizers.First());
                }
                else
                {
                    speechUI.Recognizer.SetRecognizer(InstalledSpeechRecognizers.Default);
                }
                speechUI.Recognizer.Grammars.AddGrammarFromPredefinedType("Web Search", SpeechPredefinedGrammar.WebSearch);
                await speechUI.Recognizer.PreloadGrammarsAsync();

                speechUI.Settings.ListenText = Utility.GetResourcesString("SpeechListenText");
                speechUI.Settings.ExampleText = Utility.GetResourcesString("SpeechExampleText");

                // Recognized speech is appended to the existing text, not put in its place. Any
                // exception is swallowed before Text changes.
                var sru = await speechUI.RecognizeWithUIAsync();
                if (sru.ResultStatus == SpeechRecognitionUIStatus.Succeeded)
                {
                    Text += sru.RecognitionResult.Text;
                }
            }
            catch (System.Exception)
            {
            }
        }

        void doneBtn_Click(object sender, System.EventArgs e)
        {
            if (PopupHost != null)
            {
                CustomMessageBox messageBox = null;
                if (PopupHost.TryGetTarget(out messageBox))
                {
                    if (messageBox.IsOpened)
                    {
                        // LeftButton is the result messageBox_Dismissed treats as confirmation, so
                        // changed, non-empty text is committed without the save prompt.
                        messageBox.Dismiss(CustomMessageBoxResult.LeftButton, true);
                    }

                    messageBox.Dismissed -= messageBox_Dismissed;
                }
            }
        }

        void deleteBtn_Click(object sender, System.EventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("-- delete bubble in BubbleTextInput");

            // The popup is closed only after the user confirms deletion of an existing bubble;
            // with no EditTarget this button just logs.
            bool popDismiss = false;

            if (EditTarget != null)
            {
                var delResult = MessageBox.Show(Utility.GetResourcesString("DeleteCommentMsg"), Utility.GetResourcesString("AppToast"), MessageBoxButton.OKCancel);
                if (delResult == MessageBoxResult.OK)
                {
                    EditTarget.DeleteSelf();
                    EditTarget = null;
                    popDismiss = true;
                }
            }

            if (PopupHost != null)
            {
                if (popDismiss)
                {
                    CustomMessageBox messageBox = null;
                    if (PopupHost.TryGetTarget(out messageBox))
                    {
                        if (messageBox.IsOpened)
                        {
                            // The handler is removed before Dismiss so the change check and its
                            // prompts do not run for a bubble that is already deleted.
                            messageBox.Dismissed -= messageBox_Dismissed;
                            messageBox.Dismiss();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Call after setting Text and EditTarget, because the snapshot taken here decides later
        /// whether anything changed.
        /// </summary>
        public void Show(Action<string> completeAction)
        {
            _lastInputText = Text;
            InputCompleteAction = completeAction;

            var messageBox = new CustomMessageBox();
            messageBox.Style = this.Resources["InputPopupStyle"] as Style;
            messageBox.IsFullScreen = true;
            messageBox.HideAppBar = false;
            // The control itself becomes the box content, and messageBox_Dismissed clears it
            // again.
            messageBox.Content = this;
            messageBox.Dismissed += messageBox_Dismissed;
            PopupHost = new WeakReference<CustomMessageBox>(messageBox);
            messageBox.Show();
        }

        private void messageBox_Dismissed(object sender, DismissedEventArgs e)
        {
            if (_lastInputText != Text)
            {
                if (!string.IsNullOrEmpty(Text))
                {
                    if (e.Result == CustomMessageBoxResult.LeftButton)
                    {
                        if (InputCompleteAction != null)
                        {
                            InputCompleteAction(Text);
                        }
                    }
                    else
                    {
                        // Any other dismissal with changed text, such as going back, asks before
                        // saving.
                        var saveResult = MessageBox.Show(Utility.GetResourcesString("SaveCommentMsg"),
                            Utility.GetResourcesString("AppToast"), MessageBoxButton.OKCancel);
                        if (saveResult == MessageBoxResult.OK)
                        {
                            if (InputCompleteAction != null)
                            {
                                InputCompleteAction(Text);
                            }
                        }
                    }
                }
                else
                {
                    // Text that was cleared is treated as a request to delete the bubble.
                    var delResult = MessageBox.Show(Utility.GetResourcesString("DeleteCommentMsg"), Utility.GetResourcesString("AppToast"), MessageBoxButton.OKCancel);
                    if (delResult == MessageBoxResult.OK)
                    {
                        EditTarget.DeleteSelf();
                        EditTarget = null;
                    }
                }
            }

            if (PopupHost != null)
            {
                CustomMessageBox messageBox = null;
                if (PopupHost.TryGetTarget(out messageBox))
                {
                    // Detaches this control from the box so it can be placed in a new box on the
                    // next Show.
                    messageBox.Content = null;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the editor on a bubble's current text. The callback deletes the bubble when the
        /// committed text is empty and otherwise writes the text back. In both cases it clears
        /// EditTarget.
        /// </summary>
        public void EditBubble(Bubble editTarget)
        {
            EditTarget = editTarget;
            Text = editTarget.Text;
            Show(inputString => 
            {
                if (string.IsNullOrEmpty(inputString))
                {
                    EditTarget.DeleteSelf();
                }
                else
                {
                    editTarget.Text = inputString;
                }

                EditTarget = null;
            });
        }

        #endregion
    }
}
