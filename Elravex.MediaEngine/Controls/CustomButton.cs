/*
 * Describes what a customizable button shows and does, and defines the button that consumes that
 * description. CustomButtonInfo carries a type, text, path strings, images and two callbacks.
 * Assigning one to a CustomButton's ButtonInfo calls the virtual OnButtonInfoChanged, and clicking
 * the button runs the info's UserAction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elravex.MediaEngine.Primitives;

namespace Elravex.MediaEngine.Controls
{
    public class ButtonPathData
    {
        public String Normal { get; set; }

        public String Pressed { get; set; }

        public String Icon { get; set; }
    }

    public class ButtonImageData
    {
        public ImageSource NormalImageSource { get; set; }

        public ImageSource PressedImageSource { get; set; }
    }

    public class CustomButtonInfo : DependencyObject
    {
        /// <summary>
        /// Attached property registered as ButtonId, defaulting to Button_Unknown. SetButtonType,
        /// GetButtonType and the instance ButtonType all read and write this same value.
        /// </summary>
        public static readonly DependencyProperty ButtonIdProperty
            = DependencyProperty.RegisterAttached("ButtonId", typeof(PlayerButtonType), typeof(CustomButtonInfo), new PropertyMetadata(PlayerButtonType.Button_Unknown));

        public static void SetButtonType(DependencyObject element, PlayerButtonType value)
        {
            element.SetValue(CustomButtonInfo.ButtonIdProperty, value);
        }
        public static PlayerButtonType GetButtonType(DependencyObject element)
        {
            return (PlayerButtonType)element.GetValue(CustomButtonInfo.ButtonIdProperty);
        }

        public PlayerButtonType ButtonType
        {
            get { return (PlayerButtonType)GetValue(ButtonIdProperty); }
            set { SetValue(ButtonIdProperty, value); }
        }

        public String ButtonText { get; set; }

        public Action<CustomButton> UserAction { get; set; }

        public Action<CustomButton> BindingAction { get; set; }

        public ButtonImageData ImageData { get; set; }

        public ButtonPathData PathData { get; set; }

        /// <summary>
        /// ImageData and PathData start as empty holders, so consumers such as PathButton find
        /// non-null objects whose strings and sources are null.
        /// </summary>
        public CustomButtonInfo()
        {
            this.ButtonType = PlayerButtonType.Button_Unknown;

            this.ImageData = new ButtonImageData();
            this.PathData = new ButtonPathData();
        }

    }

    public class CustomButtonInfoCollection : System.Collections.ObjectModel.ObservableCollection<CustomButtonInfo>
    {
        /// <summary>
        /// SingleOrDefault returns null when no entry has the type and throws
        /// InvalidOperationException when two or more share it, so types must be unique within the
        /// collection.
        /// </summary>
        public CustomButtonInfo GetInfoByType(PlayerButtonType type)
        {
            return this.SingleOrDefault(b => b.ButtonType == type);
        }
    }

    public class CustomButton : Button
    {
        public static readonly DependencyProperty CustomButtonInfoProperty =
                DependencyProperty.Register("CustomButtonInfo", typeof(CustomButtonInfo), typeof(CustomButton), new PropertyMetadata(null,
                    new PropertyChangedCallback(
                        (s, e) =>
                        {
                            var button = s as CustomButton;
                            if (button != null)
                            {
                                button.OnButtonInfoChanged(e);
                            }
                        })));

        /// <summary>
        /// Defaults to false; CustomButtonContainer collects only buttons where this is true.
        /// </summary>
        public static readonly DependencyProperty CanCustomProperty = DependencyProperty.Register("CanCustom", typeof(bool), typeof(CustomButton), new PropertyMetadata(false));

        public bool CanCustom
        {
            get { return (bool)GetValue(CanCustomProperty); }
            set { SetValue(CanCustomProperty, value); }
        }

        public CustomButtonInfo ButtonInfo
        {
            get { return GetValue(CustomButtonInfoProperty) as CustomButtonInfo; }
            set { SetValue(CustomButtonInfoProperty, value); }
        }

        public CustomButton()
        {
            this.DefaultStyleKey = typeof(CustomButton);
        }

        /// <summary>
        /// UserAction runs before base.OnClick, so it acts before the Click event is raised.
        /// </summary>
        protected override void OnClick()
        {
            if (this.ButtonInfo != null && this.ButtonInfo.UserAction != null)
            {
                this.ButtonInfo.UserAction(this);
            }
            base.OnClick();
        }


        /// <summary>
        /// Hook called from the property callback on every ButtonInfo change, including a change to
        /// null. It does nothing here; PathButton overrides it.
        /// </summary>
        protected virtual void OnButtonInfoChanged(DependencyPropertyChangedEventArgs e)
        {

        }
    }

    class SeekIndicatorElement
    {
        public const string FrontText = "FrontText";
        public const string ShadowText = "ShadowText";
    }
}
