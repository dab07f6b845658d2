/*
 * Implements a browser address bar whose text box, progress bar and image button are driven by a
 * small state machine over WebStatus. Pressing Enter or tapping the button changes the state and
 * raises OnAddressBarButtonClick with "Start" or "End". The bar's own handler, subscribed in the
 * constructor, rolls the URL back to its focus-time snapshot when the URL does not parse. Entering
 * CanStop starts a DispatcherTimer that moves the progress bar forward at slowing rates, and
 * entering Normal makes that timer race to the end and hide the bar. The displayed text is
 * computed from the page name and URL, and shows the URL only while the text box has focus.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Elravex.LanreLin.Resources;
using Elravex.Utils;

namespace Elravex.LanreLin.Controls
{
    public partial class AddressBar : INotifyPropertyChanged
    {

        #region 属性 & 字段

        /// <summary>
        /// Backing field for CurrentBrowserType; the constructor reads its default value to set the
        /// text box's initial enabled state.
        /// </summary>
        private BrowserType _browserType;

        /// <summary>
        /// 前台按钮图标
        /// </summary>
        private string _buttonImageSource;



         /// <summary>
        ///  进度条定时器
        /// </summary>
        private DispatcherTimer _timer;

        /// <summary>
        /// Set by ProgressBarClose so the timer tick stops lengthening its interval once the load
        /// is reported finished.
        /// </summary>
        private bool _isEnded;

        /// <summary>
        /// 普通浏览器 or 有地址栏视频浏览器
        /// </summary>
        public BrowserType CurrentBrowserType
        {
            get { return _browserType; }

            set
            {
                _browserType = value;
                // Only the Default browser type allows editing the address; any other type
                // disables the text box.
                TextBoxPageUrl.IsEnabled = _browserType == BrowserType.Default;
            }
        }


        /// <summary>
        /// 网页浏览状况 
        /// 空白型 
        /// 可前往
        /// 可停止
        /// </summary>
        private WebStatus _webStatus;

        /// <summary>
        /// Setting it drives the button icon and the progress bar; it raises no change notification
        /// itself, only ButtonImageSource does.
        /// </summary>
        public WebStatus WebStatus
        {
            get { return _webStatus; }

            set
            {
                _webStatus = value;
                // CanStop restarts the progress timer, Normal tells it to finish, and CanGo only
                // swaps the icon.
                switch (WebStatus)
                {
                    case WebStatus.CanGo:
                        ButtonImageSource = ImageSourceGo;


                        break;
                    case WebStatus.CanStop:
                        ProgressBarOpen();
                        ButtonImageSource = ImageSourceStop;

                        break;
                    case WebStatus.Normal:
                        ProgressBarClose();
                        ButtonImageSource = ImageSourceRefrash;
                        break;
                }
            }
        }

        /// <summary>
        /// 前台按钮图标
        /// </summary>
         public string ButtonImageSource
        {
            get { return _buttonImageSource; }
            set
            {
                _buttonImageSource = value;
                // Raised so anything bound to the icon refreshes when WebStatus changes.
                NotifyPropertyChanged("ButtonImageSource");
            }
        }

        public string ImageSourceGo
        {
            get { return "/Assets/Imgs/AddressBar-Go.png"; }
        }

        public string ImageSourceRefrash
        {
            get { return "/Assets/Imgs/AddressBar-Refresh.png"; }
        }

        public string ImageSourceStop
        {
            get { return "/Assets/Imgs/AddressBar-Stop.png"; }
        }

        #endregion

        #region 事件 & 委托

        /// <summary>
        /// 响应浏览的回车
        /// </summary>
        public delegate void EnterInputEvent(object sender, EnterInputEventArgs args);

        /// <summary>
        /// 响应浏览的回车
        /// </summary>
        public event EnterInputEvent OnKeyboardClose;


        /// <summary>
        /// 响应浏览的回车Handler
        /// </summary>
        /// <param name="args">响应浏览的回车事件参数</param>
        protected virtual void OnEnterInputHandler(EnterInputEventArgs args)
        {
            // Both events are raised only if something has subscribed.
            if (OnKeyboardClose != null)
                OnKeyboardClose(this, args);
        }

        /// <summary>
        /// 响应浏览按钮
        /// </summary>
        public delegate void AddressBarButtonClickEvent(object sender, AddressBarButtonClickHandlerArgs args);

        /// <summary>
        /// 响应浏览按钮
        /// </summary>
        public event AddressBarButtonClickEvent OnAddressBarButtonClick;


        /// <summary>
        /// 响应浏览按钮Handler
        /// </summary>
        /// <param name="args">响应浏览按钮事件参数</param>
        protected virtual void OnAddressBarButtonClickHandler(AddressBarButtonClickHandlerArgs args)
        {
            if (OnAddressBarButtonClick != null)
                OnAddressBarButtonClick(this, args);
        }

        #endregion

        #region 构造函数

        public AddressBar()
        {
            InitializeComponent();

            TextBoxPageUrl.IsEnabled = _browserType == BrowserType.Default;



            // Bindings declared in the control's markup resolve against this instance, which
            // raises PropertyChanged for the properties it changes.
            DataContext = this;

            // Subscribed here, before outside code can subscribe, so the rollback of an
            // unparseable URL runs ahead of external handlers for the same click.
            OnAddressBarButtonClick += ThisOnAddressBarButtonClick;

            TextBoxPageUrl.GotFocus += TextBoxPageUrlGotFocus;
            TextBoxPageUrl.LostFocus += TextBoxPageUrlLostFocus;

            TextBoxPageUrl.TextChanged += TextBoxPageUrlTextChanged;

            TextBoxPageUrl.KeyUp += (iSendere, iE) =>
            {

                //输入处理
                if (iE.Key == Key.Enter)
                {
                    // Clearing the name means that once focus leaves, TextValue is set to an empty
                    // string and its getter falls back to the placeholder until SetTextAreaValue
                    // supplies a new name.
                    _pageName = string.Empty;
                    // Enter always acts as a fresh navigation: CanStop starts the progress bar,
                    // then "Start" is raised, and only after that the keyboard-close event.
                    WebStatus = WebStatus.CanStop;
                    OnAddressBarButtonClickHandler(new AddressBarButtonClickHandlerArgs("Start"));
                    OnEnterInputHandler(new EnterInputEventArgs());
                }
            };

            ButtonImage.Tap += ImageButtonGotoPageClick;


            // Starting in Normal shows the refresh icon and calls ProgressBarClose, which does
            // nothing because no timer exists yet.
            WebStatus = WebStatus.Normal;


        }

        private void ImageButtonGotoPageClick(object sender, RoutedEventArgs e)
        {
            switch (WebStatus)
            {
                // Tapping in Normal acts as a refresh: loading starts and "Start" is raised.
                case WebStatus.Normal:
                    WebStatus = WebStatus.CanStop;
                    OnAddressBarButtonClickHandler(new AddressBarButtonClickHandlerArgs("Start"));
                    break;

                // Unlike the other two cases, leaving CanGo raises no button event.
                case WebStatus.CanGo:
                    WebStatus = WebStatus.CanStop;
                    break;

                // Tapping while loading stops it: the status returns to Normal and "End" is
                // raised.
                case WebStatus.CanStop:
                    WebStatus = WebStatus.Normal;
                    OnAddressBarButtonClickHandler(new AddressBarButtonClickHandlerArgs("End"));
                    break;
            }
        }

        #endregion

        #region 实现方法

        /// <summary>
        /// url地址
        /// </summary>
        public Uri Uri
        {
            // Parses the stored URL on every read. Any failure, including a null URL, is logged,
            // resets WebStatus to Normal (which finishes the progress bar) and yields null.
            get
            {
                try
                {
                    var tempuri = new Uri(_pageUrl);
                    return tempuri;

                }
                catch (Exception)
                {
                    Log.LogValue = _pageUrl + ":is not a correct url.";

                    WebStatus = WebStatus.Normal;

                }
                return null;

            }
        }

        #region 输入文本框
        /// <summary>
        /// Holds the last value assigned through PageName, PageUrl or IsFocus; an empty value makes
        /// the getter substitute other text.
        /// </summary>
        private string _textValue;

        /// <summary>
        /// 输入文本框
        /// </summary>
        public string TextValue
        {
            get
            {

                //当为空时显示的文本
                if (string.IsNullOrEmpty(_textValue))
                {
                    if (string.IsNullOrEmpty(_pageUrl))
                        _pageUrl = "http://";
                    return _isFocus ? _pageUrl : AppResources.InputWebAddressName;
                }

                return _textValue;
            }
            set
            {
                _textValue = value;

                NotifyPropertyChanged("TextValue");


            }
        }
        #endregion

        /// <summary>
        /// 地址栏显示页面名字
        /// </summary>
        private string _pageName;

        /// <summary>
        /// Set through SetTextAreaValue; the Enter handler clears its field directly.
        /// </summary>
        private string PageName
        {
            get { return _pageName; }
            set
            {
                _pageName = value;
                // PageName, PageUrl and IsFocus each recompute the displayed text with the same
                // rule: the URL while focused, the name otherwise.
                TextValue = _isFocus ? PageUrl : PageName;
            }
        }

        /// <summary>
        /// 网页url
        /// </summary>
        private string _pageUrl;

        private string PageUrl
        {
            get { return _pageUrl; }
            set
            {
                _pageUrl = value;
                TextValue = _isFocus ? PageUrl : PageName;

            }
        }

        /// <summary>
        /// 是否显示网页url地址:当浏览栏获取焦点时显示地址
        /// </summary>
        private bool _isFocus;

        public bool IsFocus
        {
            get { return _isFocus; }
            set
            {
                _isFocus = value;

                TextValue = _isFocus ? PageUrl : PageName;

                NotifyPropertyChanged("IsFocus");
            }
        }

        /// <summary>
        /// 设置浏览框文本 如果文本框获取了焦点那么只显示地址,反之显示为名字
        /// </summary>
        /// <param name="name">文本内容</param>
        /// <param name="url">文本url内容</param>
        public void SetTextAreaValue(string name, string url)
        {
            // The name is set before the URL, and both setters recompute the display, so the final
            // text reflects both values.
            PageName = name;

            PageUrl = url;
        }

        private string _oldUrl;

        //输入框获取焦点
        private void TextBoxPageUrlGotFocus(object sender, RoutedEventArgs e)
        {
            Log.LogValue = "TextBoxPageUrlGotFocus";
            IsFocus = true;
            // Snapshot taken on focus. TextChanged compares against it to ignore unchanged text,
            // and the click handler restores it when the new URL does not parse.
            _oldUrl = _pageUrl;

            //选择对应长度的移动 并选定当前值
            TextBoxPageUrl.SelectionStart = TextBoxPageUrl.Text.Length >= 7 ? 7 : TextBoxPageUrl.Text.Length;
            TextBoxPageUrl.SelectionLength = TextBoxPageUrl.Text.Length - TextBoxPageUrl.SelectionLength - 1;

        }



        /// <summary>
        /// 失去焦点
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxPageUrlLostFocus(object sender, RoutedEventArgs e)
        {
            Log.LogValue = "TextBoxPageUrlLostFocus";
            // Losing focus switches the display back to the page name, which TextChanged keeps
            // equal to the typed text.
            IsFocus = false;

        }

        /// <summary>
        /// 文本改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxPageUrlTextChanged(object sender, TextChangedEventArgs e)
        {
            Log.LogValue = "TextBoxPageUrlTextChanged";

            // Only edits made while focused count, and only once the trimmed text differs from the
            // focus-time snapshot.
            if (IsFocus && _oldUrl != TextBoxPageUrl.Text.Trim())
            {
                // Writes the fields directly rather than through PageUrl and PageName, so
                // TextValue is not reassigned while the text box is still changing.
                _pageUrl = _pageName = TextBoxPageUrl.Text.Trim();
            }
        }


        /// <summary>
        ///响应地址栏按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ThisOnAddressBarButtonClick(object sender, AddressBarButtonClickHandlerArgs args)
        {
            Log.LogValue = "ThisOnAddressBarButtonClick";
            // Reading Uri validates the URL; on failure that getter has already set WebStatus to
            // Normal. For example, Enter on "not a url": CanStop starts the bar, "Start" runs this
            // handler, parsing fails, the bar finishes and _pageUrl reverts to the old address.
            if (Uri == null)
            {
                _pageUrl = _oldUrl;
            }
        }

        /// <summary>
        /// 设置加载进度
        /// </summary>
        /// <param name="value"></param>
        private void SetProgressBarValue(float value)
        {
            // Values within 0.01 of 1 count as complete. For example, 0.995 fills and then hides
            // the bar; 0.42 with a Maximum of 100 sets the value to 42.
            if (Math.Abs(value - 1) <= 0.01)
            {
                ProgressBarLoadingState.Value = ProgressBarLoadingState.Maximum;

                // Hiding is queued to the dispatcher rather than done inline, and the 20 ms sleep
                // blocks the thread that runs the queued call.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    Thread.Sleep(20);

                    ProgressBarLoadingState.Visibility = Visibility.Collapsed;
                });
            }
            else
            {
                ProgressBarLoadingState.Value = ProgressBarLoadingState.Maximum * value;
            }
            
        }

        private void ProgressBarOpen()
        {
            // A running timer from a previous load is stopped before a new one replaces it.
            if (_timer != null && _timer.IsEnabled)
            {
                _timer.Stop();
            }
            // Captured by the tick lambda, so each call starts its own count from zero.
            int count = 0;
            ProgressBarLoadingState.Visibility = Visibility.Visible;
            ProgressBarLoadingState.Value = 0.0;
            _isEnded = false;
            // Each tick adds 0.01 of progress, so at 100 ms per tick the first half takes about
            // five seconds.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += (param0, param1) =>
            {
                // Progress is count/100: the first tick gives 0, the 52nd gives 0.51.
                float value = count++/100f;


                // Around the 99th tick the bar is filled, then hidden, and the timer stops.
                if (value >= 0.99)
                {

                    SetProgressBarValue(1);

                    _timer.Stop();
                }
                else
                {
                    SetProgressBarValue(value);
                    // Until the load is reported ended, the interval grows as progress rises: 1.5
                    // s past 0.5, 3 s past 0.7, 6 s past 0.8.
                    if (!_isEnded)
                    {
                        if (value > 0.9)
                        {
                            _timer.Interval = TimeSpan.FromMilliseconds(10000);
                            // Setting Normal calls ProgressBarClose, which sees this timer still
                            // enabled, marks it ended and sets a 1 ms interval. That overrides the
                            // 10 s just set, so the remaining ticks fill the bar quickly and the
                            // button shows refresh again.
                            WebStatus = WebStatus.Normal;//可选点击
                        }
                        else if (value > 0.8)
                        {
                            _timer.Interval = TimeSpan.FromMilliseconds(6000);
                        }
                        else if (value > 0.7)
                        {
                            _timer.Interval = TimeSpan.FromMilliseconds(3000);
                        }
                        else if (value > 0.5)
                        {
                            _timer.Interval = TimeSpan.FromMilliseconds(1500);
                        }
                    }
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// 完成加载
        /// </summary>
        private void ProgressBarClose()
        {
            // While the timer runs, finishing means switching to 1 ms ticks and freezing the
            // interval ladder, so the bar still climbs to full before SetProgressBarValue(1) hides
            // it.
            if (_timer != null && _timer.IsEnabled)
            {
                _isEnded = true;
                _timer.Interval = TimeSpan.FromMilliseconds(1);
            }
            else
            {
                if (_timer != null)
                    _timer.Stop();
            }

        }

        #endregion

        #region 通知类

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 提供属性改变通知
        /// </summary>
        /// <param name="propertyName">属性名</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            // Raised only when a listener is attached.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion



    }
}
