// Part of the launcher: the phone around the running app — its life (launch, deactivate, activate,
// relaunch from a tile or the Media Hub, close), what it shows over the app (message boxes,
// dialogs, toasts, tasks, tiles, the Media Hub) and the user's touches and keys, one command a
// line; after each, the screen as text.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Windows.Phone.Storage.SharedAccess;

namespace Elravex.Launcher
{
    public sealed class Phone
    {
        public const string Help = "tap NAME [ITEM], hold NAME ITEM, menu TEXT, drag NAME [ITEM] X Y DX DY, type [NAME] TEXT, pick NAME ITEM, bar TEXT, answer TEXT, back, open FILE, link URI, deactivate, activate, tile N, hub N, wait SECONDS, quit";

        /// <summary>
        /// A message box on the screen; the UI thread waits for its answer, as on the phone.
        /// </summary>
        sealed class Box
        {
            public string Text;
            public MessageBoxButton Button;
            public readonly TaskCompletionSource<MessageBoxResult> Answer = new TaskCompletionSource<MessageBoxResult>();
        }

        /// <summary>
        /// What the user did wrong: told, and nothing happens.
        /// </summary>
        sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message) { }
        }

        readonly TextWriter _out;
        readonly ManualResetEventSlim _boxShown = new ManualResetEventSlim();
        readonly object _gate = new object();
        PhoneApplicationFrame _frame;
        Box _box;
        CustomMessageBox _dialog;
        ContextMenu _menu;
        Uri _startPage;
        int _tilesShown = 1;
        int _playsShown;
        bool _deactivated;
        bool _closed;

        public Phone(TextWriter output)
        {
            _out = output;
            Platform.DialogHost.MessageBox = ShowMessageBox;
            Platform.DialogHost.CustomMessageBoxShown = box =>
            {
                lock (_gate)
                    _dialog = box;
                box.Dismissed += (sender, e) => { lock (_gate) if (_dialog == box) _dialog = null; };
            };
            Platform.DialogHost.Toast = text => { if (!string.IsNullOrEmpty(text)) Say("toast: " + text); };
            Platform.TaskHost.TaskShown = text => Say("task: " + text);
            UmengSDK.UmengAnalytics.Reported = text => Say("statistics: " + text);
        }

        public bool IsClosed
        {
            get { return _closed; }
        }

        /// <summary>
        /// Starts the app as the phone does: the app made on the UI thread, Launching, then its
        /// start page; then shows the screen.
        /// </summary>
        public void Launch(Func<PhoneApplicationFrame> createApp, Uri startPage)
        {
            OnUi(() =>
            {
                _frame = createApp();
                _startPage = startPage;
                Application.Current.Terminated += (sender, e) => Closed("the app ended itself");
                PhoneApplicationService.Current.RaiseLaunching();
                _frame.Navigate(startPage);
            });
            if (_frame == null)
                Closed("the app did not start");
            else
                Show();
        }

        /// <summary>
        /// Takes commands until the input ends, "quit", or the app closes.
        /// </summary>
        public void Run(TextReader input)
        {
            string line;
            while (!_closed && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                Say("> " + line);
                try
                {
                    Execute(line);
                }
                catch (CommandException ex)
                {
                    Say("! " + ex.Message);
                }
                if (!_closed)
                    Show();
            }
            if (!_closed)
                Close();
        }

        void Execute(string line)
        {
            int space = line.IndexOf(' ');
            string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (_box != null && command != "answer" && command != "back")
                throw new CommandException("a message box waits for its answer");
            if (_deactivated && command != "activate" && command != "tile" && command != "hub" && command != "wait" && command != "quit")
                throw new CommandException("the app is in the background: activate it first");
            if (!_deactivated && (command == "tile" || command == "hub"))
                throw new CommandException("the app is in front: Start and the Media Hub are behind it (deactivate first)");
            switch (command)
            {
                case "tap": OnUi(() => Tap(rest)); break;
                case "hold": OnUi(() => Hold(rest)); break;
                case "menu": OnUi(() => ChooseMenuItem(rest)); break;
                case "drag": OnUi(() => Drag(rest)); break;
                case "type": OnUi(() => Type(rest)); break;
                case "pick": OnUi(() => Pick(rest)); break;
                case "bar": OnUi(() => ClickBar(rest)); break;
                case "answer": Answer(rest); break;
                case "back": Back(); break;
                case "open": Open(rest); break;
                case "link": Link(rest); break;
                case "deactivate": Deactivate(); break;
                case "activate": Activate(); break;
                case "tile": Relaunch(Tile(rest)); break;
                case "hub": Relaunch(HubEntry(rest)); break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture))); break;
                case "quit": Close(); break;
                default: throw new CommandException("no such command; commands: " + Help);
            }
        }

        #region Touches and keys

        void Tap(string args)
        {
            int item;
            var target = Find(args, out item);
            if (item < 0)
            {
                Touch(target, UIElement.TapOf);
                return;
            }
            var multi = target as LongListMultiSelector;
            if (multi == null || !multi.IsSelectionEnabled)
                Touch(Container(target, item), UIElement.TapOf);
            if (multi == null || multi.IsSelectionEnabled)
                Select(target, item);
            if (target is ListPicker)
                ((ListPicker)target).IsOpen = false;
        }

        /// <summary>
        /// A touch and hold: the element's Hold handlers, then the context menu attached to it or
        /// to an element above it opens.
        /// </summary>
        void Hold(string args)
        {
            int item;
            var target = Find(args, out item);
            var touched = item < 0 ? target : Container(target, item);
            // A hold clicks no button under the finger.
            var args2 = new GestureEventArgs { Pressed = true };
            var leaf = Leaf(touched);
            leaf.RaiseGesture(UIElement.HoldOf, args2);
            if (args2.Handled)
                return;
            for (DependencyObject element = leaf; element != null; element = (element as FrameworkElement)?.Parent)
            {
                var menu = ContextMenuService.GetContextMenu(element);
                if (menu != null)
                {
                    _menu = menu;
                    menu.Open();
                    return;
                }
            }
        }

        /// <summary>
        /// The context menu open on the page: the one held open, else one the app opened.
        /// </summary>
        ContextMenu OpenMenu()
        {
            return _menu != null && _menu.IsOpen ? _menu
                : Screen.Shown(_frame.Content as UIElement).Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null && m.IsOpen);
        }

        void ChooseMenuItem(string text)
        {
            _menu = OpenMenu();
            if (_menu == null)
                throw new CommandException("no context menu is open");
            var item = _menu.Items.OfType<MenuItem>().FirstOrDefault(i => Matches(Screen.ItemText(i.Header), text));
            if (item == null)
                throw new CommandException("the menu has no \"" + text + "\"");
            item.RaiseGesture(UIElement.TapOf, new GestureEventArgs());
        }

        /// <summary>
        /// A finger put on the element (or a list's item) at X Y of the screen, moved by DX DY and
        /// lifted.
        /// </summary>
        void Drag(string args)
        {
            var parts = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var numbers = parts.Skip(parts.Length - 4).Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : double.NaN).ToArray();
            if (parts.Length < 5 || numbers.Any(double.IsNaN))
                throw new CommandException("drag NAME [ITEM] X Y DX DY");
            int item;
            var target = Find(string.Join(" ", parts.Take(parts.Length - 4)), out item);
            Platform.Touch.Drag(item < 0 ? target : Container(target, item), numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        /// <summary>
        /// Types into a text box, which takes the focus: the one named (or after the label named),
        /// or the message box's own when that is one. The keyboard stops at the box's MaxLength.
        /// </summary>
        void Type(string args)
        {
            int space = args.IndexOf(' ');
            var dialogBox = _dialog == null ? null : _dialog.Content as TextBox;
            // A label names the box that follows it (a dialog's boxes have no names).
            var target = dialogBox ?? Find(space < 0 ? args : args.Substring(0, space));
            var box = target as TextBox ?? Screen.Shown(_dialog).Concat(Screen.Shown(_frame.Content as UIElement)).SkipWhile(e => e != target).OfType<TextBox>().FirstOrDefault();
            if (box == null)
                throw new CommandException("no text box " + args);
            string text = dialogBox != null ? args : space < 0 ? "" : args.Substring(space + 1);
            box.Focus();
            box.Text = box.MaxLength > 0 && text.Length > box.MaxLength ? text.Substring(0, box.MaxLength) : text;
        }

        /// <summary>
        /// A pick in a list; while a chooser waits, the file picked in it.
        /// </summary>
        void Pick(string args)
        {
            if (Platform.TaskHost.Chooser != null)
            {
                if (!File.Exists(args))
                    throw new CommandException("no file " + args);
                Platform.TaskHost.Choose(Path.GetFullPath(args));
                return;
            }
            int item;
            var target = Find(args, out item);
            if (item < 0)
                throw new CommandException("which item of " + args + "?");
            Select(target, item);
        }

        /// <summary>
        /// A pick in a list: a selector (list box, picker, pivot, panorama) or a long list selects
        /// the item; a multi-selector adds it to, or takes it from, its selection.
        /// </summary>
        static void Select(UIElement list, int item)
        {
            var selector = list as Selector;
            if (selector != null)
            {
                selector.SelectedIndex = item;
                return;
            }
            var single = list as LongListSelector;
            if (single != null)
            {
                single.SelectedItem = single.ShownItems[item];
                return;
            }
            var multi = list as LongListMultiSelector;
            if (multi != null)
            {
                var shown = multi.ShownItems[item];
                if (multi.SelectedItems.Contains(shown))
                    multi.SelectedItems.Remove(shown);
                else
                    multi.SelectedItems.Add(shown);
            }
        }

        void ClickBar(string text)
        {
            var page = _frame.Content as PhoneApplicationPage;
            var bar = page == null ? null : page.ApplicationBar;
            var item = bar == null || !bar.IsVisible ? null
                : bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()).FirstOrDefault(i => Matches(i.Text, text));
            if (item == null)
                throw new CommandException("the app bar has no \"" + text + "\"");
            item.PerformClick();
        }

        /// <summary>
        /// The back key: it answers a message box or closes a dialog, chooser, menu or picker;
        /// otherwise the page hears it, and on the first page it closes the app.
        /// </summary>
        void Back()
        {
            if (_box != null)
            {
                Answer(_box, MessageBoxResult.Cancel);
                return;
            }
            if (_dialog != null)
            {
                Dismiss(CustomMessageBoxResult.None);
                return;
            }
            if (Platform.TaskHost.Chooser != null)
            {
                OnUi(() => Platform.TaskHost.Choose(null));
                return;
            }
            bool stays = true;
            OnUi(() =>
            {
                if (OpenMenu() != null)
                    OpenMenu().IsOpen = false;
                else if (OpenPicker() != null)
                    OpenPicker().IsOpen = false;
                else
                    stays = _frame.PressBackKey();
            });
            if (!stays)
                Close();
        }

        ListPicker OpenPicker()
        {
            return Screen.Shown(_frame.Content as UIElement).OfType<ListPicker>().FirstOrDefault(p => p.IsOpen);
        }

        /// <summary>
        /// A file opened with the app from outside: handed over, the app is started with its
        /// token, as the phone does, if the app's manifest declares its type.
        /// </summary>
        void Open(string file)
        {
            if (!File.Exists(file))
                throw new CommandException("no file " + file);
            if (!Declares("FileType", Path.GetExtension(file)))
                throw new CommandException("no app on the phone takes " + Path.GetFileName(file));
            string token = SharedStorageAccessManager.AddFile(file);
            OnUi(() => _frame.Navigate(new Uri("/FileTypeAssociation?fileToken=" + token, UriKind.Relative)));
        }

        /// <summary>
        /// A link followed from outside: the app is started with it if the app's manifest
        /// declares its scheme.
        /// </summary>
        void Link(string uri)
        {
            int colon = uri.IndexOf(':');
            if (colon <= 0 || !Declares("Protocol", uri.Substring(0, colon)))
                throw new CommandException("no app on the phone takes the link " + uri);
            OnUi(() => _frame.Navigate(new Uri("/Protocol?encodedLaunchUri=" + Uri.EscapeDataString(uri), UriKind.Relative)));
        }

        /// <summary>
        /// Whether the app's manifest declares the file type (".mp4") or the link's scheme.
        /// </summary>
        static bool Declares(string kind, string name)
        {
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml"));
            return manifest.Descendants(kind).Any(e => string.Equals(kind == "Protocol" ? (string)e.Attribute("Name") : e.Value, name, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region The app's life

        /// <summary>
        /// The user leaves the app (Start key): the page is left for the outside, then the app is
        /// told it is deactivated.
        /// </summary>
        void Deactivate()
        {
            if (_deactivated)
                throw new CommandException("the app is already in the background");
            OnUi(() =>
            {
                _frame.Deactivate();
                PhoneApplicationService.Current.RaiseDeactivated();
            });
            _deactivated = true;
        }

        /// <summary>
        /// The user comes back to the app, whose instance was kept: it is told it is activated,
        /// then the page is shown again.
        /// </summary>
        void Activate()
        {
            if (!_deactivated)
                throw new CommandException("the app is not in the background");
            _deactivated = false;
            OnUi(() =>
            {
                PhoneApplicationService.Current.RaiseActivated(true);
                _frame.Activate();
            });
        }

        /// <summary>
        /// The Nth tile on Start, numbered as listed; 0, the app's own, starts its start page.
        /// </summary>
        Uri Tile(string number)
        {
            var tiles = ShellTile.ActiveTiles.ToList();
            int n;
            if (!int.TryParse(number, out n) || n < 0 || n >= tiles.Count)
                throw new CommandException("no tile " + number + " on Start");
            return n == 0 ? _startPage : tiles[n].NavigationUri;
        }

        /// <summary>
        /// The Nth recently played entry of the Media Hub, newest first: it starts the app's start
        /// page with the entry's context as its query.
        /// </summary>
        Uri HubEntry(string number)
        {
            var plays = RecentPlays();
            int n;
            if (!int.TryParse(number, out n) || n < 0 || n >= plays.Length)
                throw new CommandException("no entry " + number + " in the Media Hub");
            var query = plays[n].PlayerContext.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value));
            return new Uri(_startPage.OriginalString + "?" + string.Join("&", query), UriKind.Relative);
        }

        /// <summary>
        /// The Media Hub's recently played entries, newest first, as the app has written them.
        /// </summary>
        static MediaHistoryItem[] RecentPlays()
        {
            lock (MediaHistory.Instance.RecentPlays)
                return MediaHistory.Instance.RecentPlays.ToArray();
        }

        /// <summary>
        /// The user starts the app from Start or the Media Hub while it is in the background: its
        /// kept instance is told it is activated, then the phone relaunches it at the address.
        /// </summary>
        void Relaunch(Uri address)
        {
            _deactivated = false;
            OnUi(() =>
            {
                PhoneApplicationService.Current.RaiseActivated(true);
                _frame.Relaunch(address);
            });
        }

        void Close()
        {
            OnUi(() => PhoneApplicationService.Current.RaiseClosing());
            Closed("the app closed");
        }

        void Closed(string why)
        {
            _closed = true;
            Say(why);
        }

        #endregion

        #region Message boxes and dialogs

        MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button)
        {
            var box = new Box { Text = (string.IsNullOrEmpty(caption) ? "" : caption + ": ") + text, Button = button };
            lock (_gate)
                _box = box;
            _boxShown.Set();
            return box.Answer.Task.Result;
        }

        void Answer(string text)
        {
            if (_box != null)
            {
                if (Matches(text, "ok"))
                    Answer(_box, MessageBoxResult.OK);
                else if (Matches(text, "cancel") && _box.Button == MessageBoxButton.OKCancel)
                    Answer(_box, MessageBoxResult.Cancel);
                else
                    throw new CommandException("answer ok" + (_box.Button == MessageBoxButton.OKCancel ? " or cancel" : ""));
                return;
            }
            if (_dialog == null)
                throw new CommandException("nothing asks for an answer");
            if (Matches(text, "left") || Matches(Screen.ItemText(_dialog.LeftButtonContent), text))
                Dismiss(CustomMessageBoxResult.LeftButton);
            else if (Matches(text, "right") || Matches(Screen.ItemText(_dialog.RightButtonContent), text))
                Dismiss(CustomMessageBoxResult.RightButton);
            else
                throw new CommandException("answer " + Screen.ItemText(_dialog.LeftButtonContent) + " or " + Screen.ItemText(_dialog.RightButtonContent));
        }

        void Answer(Box box, MessageBoxResult result)
        {
            lock (_gate)
                _box = null;
            _boxShown.Reset();
            box.Answer.SetResult(result);
        }

        void Dismiss(CustomMessageBoxResult result)
        {
            CustomMessageBox dialog;
            lock (_gate)
                dialog = _dialog;
            OnUi(() => dialog.Dismiss(result));
        }

        #endregion

        #region The screen

        /// <summary>
        /// Waits until the app has done what the last command started (the screen stays the same
        /// a while, or a message box waits), then prints it with what shows over it.
        /// </summary>
        void Show()
        {
            string screen = null;
            int same = 0;
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < 5 && same < 3 && _box == null && !_closed)
            {
                string now = null;
                OnUi(() => now = Screen.Render(_frame));
                same = now == screen ? same + 1 : 0;
                screen = now;
                Thread.Sleep(50);
            }
            if (_closed)
                return;
            if (_box != null)
                screen = Screen.Render(_frame);
            if (_deactivated)
                screen = "(the app is in the background)" + Environment.NewLine;
            var tiles = ShellTile.ActiveTiles.ToList();
            for (; _tilesShown < tiles.Count; _tilesShown++)
                Say("tile " + _tilesShown + " pinned: " + tiles[_tilesShown].NavigationUri.OriginalString + " \"" + tiles[_tilesShown].Data?.Title + "\"");
            var plays = RecentPlays().AsEnumerable().Reverse().ToArray();
            for (; _playsShown < plays.Length; _playsShown++)
            {
                // Decoding closes the stream it reads: a copy of the hub's picture is read.
                var picture = new BitmapImage();
                picture.SetSource(new MemoryStream(((MemoryStream)plays[_playsShown].ImageStream).ToArray()));
                Say("media hub " + (plays.Length - 1 - _playsShown) + ": recently played \"" + plays[_playsShown].Title + "\", picture " + picture.PixelWidth + "x" + picture.PixelHeight);
            }
            var dialog = _dialog;
            string dialogContent = "";
            if (dialog != null && _box == null)
                OnUi(() => dialogContent = Screen.Render(dialog.Content as UIElement, 2));
            lock (_out)
            {
                _out.Write(screen ?? "");
                if (_box != null)
                    _out.WriteLine("  message box: " + _box.Text + (_box.Button == MessageBoxButton.OKCancel ? "  [ok | cancel]" : "  [ok]"));
                if (dialog != null)
                    _out.WriteLine("  message box: " + dialog.Caption + ": " + dialog.Message + "  [" + Screen.ItemText(dialog.LeftButtonContent) + " | " + Screen.ItemText(dialog.RightButtonContent) + "]");
                _out.Write(dialogContent);
                _out.Flush();
            }
        }

        void Say(string text)
        {
            lock (_out)
            {
                _out.WriteLine(text);
                _out.Flush();
            }
        }

        #endregion

        #region Finding what the user touches

        /// <summary>
        /// Runs the work on the UI thread and waits for it, or until a message box stops it.
        /// The app's own exceptions go where the phone sends them: the app's UnhandledException.
        /// </summary>
        void OnUi(Action action)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    action();
                }
                catch (CommandException ex)
                {
                    error = ex;
                }
                catch (Exception ex)
                {
                    if (!Application.RaiseUnhandledException(ex))
                        Say("unhandled exception: " + ex);
                }
                finally
                {
                    done.Set();
                }
            });
            WaitHandle.WaitAny(new[] { done.WaitHandle, _boxShown.WaitHandle });
            if (error != null && done.IsSet)
                throw error;
        }

        /// <summary>
        /// An element of the open dialog, of the open popups (the latest first), or of the page
        /// (or of an open picker or menu) by its name, else by the text it shows.
        /// </summary>
        UIElement Find(string name)
        {
            var roots = new[] { _dialog }.Concat(VisualTreeHelper.GetOpenPopups().Reverse().Select(p => p.Child as FrameworkElement))
                .Concat(new[] { _frame.Content as FrameworkElement }).Where(r => r != null).ToList();
            var found = roots.Select(r => r.FindName(name) as UIElement).FirstOrDefault(e => e != null);
            var shown = roots.SelectMany(r => Screen.Shown(r)).ToList();
            return found ?? shown.FirstOrDefault(e => (e as FrameworkElement)?.Name == name)
                ?? shown.FirstOrDefault(e => Describe(e) != null && Matches(Describe(e), name))
                ?? throw new CommandException("nothing on the page is called or shows \"" + name + "\"");
        }

        /// <summary>
        /// "NAME ITEM": the list and the index of its item (by number, else by its text); or the
        /// element that the whole text names or shows, and no item.
        /// </summary>
        UIElement Find(string args, out int item)
        {
            item = -1;
            int space = args.IndexOf(' ');
            if (space > 0)
            {
                UIElement list = null;
                try { list = Find(args.Substring(0, space)); }
                catch (CommandException) { }
                var texts = list == null ? null : Screen.Labels(list);
                if (texts != null)
                {
                    string which = args.Substring(space + 1).Trim();
                    if (!int.TryParse(which, NumberStyles.None, CultureInfo.InvariantCulture, out item))
                        item = texts.FindIndex(t => Matches(t, which));
                    if (item < 0 || item >= texts.Count)
                        throw new CommandException(args.Substring(0, space) + " has no item " + which);
                    return list;
                }
            }
            return Find(args);
        }

        static string Describe(UIElement element)
        {
            var textBlock = element as TextBlock;
            if (textBlock != null)
                return textBlock.Text;
            var content = element as ContentControl;
            return content != null && content.Content is string ? (string)content.Content : null;
        }

        static UIElement Container(UIElement list, int item)
        {
            var containers = list is LongListBase ? ((LongListBase)list).ItemContainers : ((ItemsControl)list).Containers;
            return (UIElement)containers[item];
        }

        /// <summary>
        /// Where a finger on the element lands: its innermost first element.
        /// </summary>
        static UIElement Leaf(UIElement element)
        {
            while (element.VisualChildren.Count > 0 && element.VisualChildren[0] is UIElement)
                element = (UIElement)element.VisualChildren[0];
            return element;
        }

        static void Touch(UIElement element, Func<UIElement, EventHandler<GestureEventArgs>> gesture)
        {
            Leaf(element).RaiseGesture(gesture, new GestureEventArgs());
        }

        static bool Matches(string shown, string wanted)
        {
            return shown != null && string.Equals(shown.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
