/*
 * A button that steps through image stretch modes on each click and shows the current mode through
 * a visual state. StretchSource holds the mode as a dependency property, and OnClick moves it
 * along the cycle. Each change runs OnStretchSourceChanged, which logs the old and new values and
 * asks for the visual state named after the new value. OnApplyTemplate sets the starting state
 * once the template is loaded. The eight image properties and StrokeThickness are only stored here
 * for the template to use.
 */
#define DEBUG
#define WP8

#region

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using Microsoft.Phone.Controls;

#endregion

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// These state names match the Stretch member names, so calling ToString on a Stretch value
    /// gives the name of the state to go to.
    /// </summary>
    [TemplateVisualState(Name = "None", GroupName = "StretchStates")]
    [TemplateVisualState(Name = "Fill", GroupName = "StretchStates")]
    [TemplateVisualState(Name = "Uniform", GroupName = "StretchStates")]
    [TemplateVisualState(Name = "UniformToFill", GroupName = "StretchStates")]
    public class StretchButton : Button
    {
        /// <summary>
        /// The Normal and Pressed image pairs, one pair per stretch mode, are never read by this
        /// class; only the control template can use them.
        /// </summary>
        public ImageSource NormalNoneImg
        {
            get { return (ImageSource)GetValue(NormalNoneImgProperty); }
            set { SetValue(NormalNoneImgProperty, value); }
        }

        public ImageSource PressedNoneImg
        {
            get { return (ImageSource)GetValue(PressedNoneImgProperty); }
            set { SetValue(PressedNoneImgProperty, value); }
        }

        public ImageSource NormalFillImg
        {
            get { return (ImageSource)GetValue(NormalFillImgProperty); }
            set { SetValue(NormalFillImgProperty, value); }
        }

        public ImageSource PressedFillImg
        {
            get { return (ImageSource)GetValue(PressedFillImgProperty); }
            set { SetValue(PressedFillImgProperty, value); }
        }

        public ImageSource NormalUniformImg
        {
            get { return (ImageSource)GetValue(NormalUniformImgProperty); }
            set { SetValue(NormalUniformImgProperty, value); }
        }

        public ImageSource PressedUniformImg
        {
            get { return (ImageSource)GetValue(PressedUniformImgProperty); }
            set { SetValue(PressedUniformImgProperty, value); }
        }

        public ImageSource NormalUniformToFillImg
        {
            get { return (ImageSource)GetValue(NormalUniformToFillImgProperty); }
            set { SetValue(NormalUniformToFillImgProperty, value); }
        }

        public ImageSource PressedUniformToFillImg
        {
            get { return (ImageSource)GetValue(PressedUniformToFillImgProperty); }
            set { SetValue(PressedUniformToFillImgProperty, value); }
        }

        /// <summary>
        /// Defaults to Uniform. Every change passes through OnStretchSourceChanged, which keeps the
        /// visual state in line with this value.
        /// </summary>
        public Stretch StretchSource
        {
            get { return (Stretch)GetValue(StretchSourceProperty); }
            set { SetValue(StretchSourceProperty, value); }
        }

        /// <summary>
        /// Defaults to 2 and is not read in this class.
        /// </summary>
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public StretchButton()
        {
            // Points the default style lookup at this type, so the style keyed to StretchButton is
            // used rather than the plain Button style.
            DefaultStyleKey = typeof(StretchButton);
        }

        public override void OnApplyTemplate()
        {
            // The changed callback never runs for the default value, and a change made before the
            // template exists has no states to go to, so the state for the current mode is set
            // here, without transitions.
            this.GoToVisualState(StretchSource.ToString(), false);
            base.OnApplyTemplate();
        }

        protected override void OnClick()
        {
            // The cycle is Uniform, then UniformToFill, then None, then back to Uniform. Fill
            // matches no branch, so a button set to Fill stays on Fill when clicked.
            if (StretchSource == Stretch.Uniform)
            {
                StretchSource = Stretch.UniformToFill;
            }
            else if (StretchSource == Stretch.UniformToFill)
            {
                StretchSource = Stretch.None;
            }
            else if (StretchSource == Stretch.None)
            {
                StretchSource = Stretch.Uniform;
            }
            // The base call comes after the mode change, so Click handlers and any bound command
            // already see the new StretchSource.
            base.OnClick();
        }

        private static void OnStretchSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only for StretchButton, so the check should always pass;
            // it keeps a wrong sender from causing an invalid cast.
            var stretchButton = d as StretchButton;
            if (stretchButton != null)
            {
                // Both casts are valid because the property is registered with type Stretch.
                var newValue = (Stretch)e.NewValue;
                var oldValue = (Stretch)e.OldValue;

                // Logs through the shared Log singleton, for example "Stretch from Uniform to
                // UniformToFill" after one click from the default.
                Singleton<Log>.Instance.WriteLog("Stretch from {0} to {1}", oldValue, newValue);

                // Passing true asks for a transition, unlike the first state set in
                // OnApplyTemplate.
                stretchButton.GoToVisualState(newValue.ToString(), true);
            }
        }

        #region 依赖属性

        /// <summary>
        /// Null metadata gives these image properties a null default and no change callback, so
        /// setting them does not change the visual state.
        /// </summary>
        public static readonly DependencyProperty NormalNoneImgProperty =
            DependencyProperty.Register("NormalNoneImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        public static readonly DependencyProperty PressedNoneImgProperty =
            DependencyProperty.Register("PressedNoneImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        public static readonly DependencyProperty NormalFillImgProperty =
            DependencyProperty.Register("NormalFillImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        public static readonly DependencyProperty PressedFillImgProperty =
            DependencyProperty.Register("PressedFillImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        public static readonly DependencyProperty NormalUniformImgProperty =
            DependencyProperty.Register("NormalUniformImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        public static readonly DependencyProperty PressedUniformImgProperty =
            DependencyProperty.Register("PressedUniformImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        public static readonly DependencyProperty NormalUniformToFillImgProperty =
            DependencyProperty.Register("NormalUniformToFillImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        public static readonly DependencyProperty PressedUniformToFillImgProperty =
            DependencyProperty.Register("PressedUniformToFillImg",
                                        typeof(ImageSource),
                                        typeof(StretchButton), null);

        /// <summary>
        /// The Uniform default is the first step of the OnClick cycle. The callback runs only when
        /// the value actually changes, never for this default.
        /// </summary>
        public static readonly DependencyProperty StretchSourceProperty =
            DependencyProperty.Register("StretchSource",
                                        typeof(Stretch),
                                        typeof(StretchButton),
                                        new PropertyMetadata(Stretch.Uniform, OnStretchSourceChanged));

        /// <summary>
        /// 2d makes the default a double, which the property type requires; an int literal here
        /// would not match typeof(double).
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness",
                                        typeof(double),
                                        typeof(StretchButton),
                                        new PropertyMetadata(2d));

        #endregion
    }
}
