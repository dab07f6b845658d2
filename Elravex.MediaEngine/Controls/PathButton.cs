/*
 * Button that draws its normal and pressed looks from two Path template parts whose geometry comes
 * from strings. The strings arrive through NormalData and PressedData or from a CustomButtonInfo's
 * PathData. UpdateBinding binds them onto the paths after the template is applied or the info
 * changes, and pressing swaps which path is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;

namespace Elravex.MediaEngine.Controls
{
    [TemplatePart(Name = "NormalPath", Type = typeof(Path))]
    [TemplatePart(Name = "LayoutRoot", Type = typeof(Grid))]
    [TemplatePart(Name = "PressedPath", Type = typeof(Path))]
    public class PathButton : CustomButton
    {
        public const string NormalPathElement = "NormalPath";
        public const string PressedPathElement = "PressedPath";
        public const string LayoutRootElement = "LayoutRoot";

        /// <summary>
        /// Registered as NormalPathData with NormalData as its wrapper, defaulting to an empty
        /// string. It has no change callback, so setting it alone does not rebind the path.
        /// </summary>
        public static readonly DependencyProperty NormalDataProperty =
            DependencyProperty.Register("NormalPathData", typeof(string), typeof(PathButton), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty PressedDataProperty =
            DependencyProperty.Register("PressedPathData", typeof(string), typeof(PathButton), new PropertyMetadata(string.Empty));

        public string NormalData
        {
            get
            {
                string icon = GetValue(NormalDataProperty) as string;
                return icon;
            }
            set
            {
                SetValue(NormalDataProperty, value);
            }

        }

        public string PressedData
        {
            get
            {
                string icon = GetValue(PressedDataProperty) as string;
                return icon;
            }
            set
            {
                SetValue(PressedDataProperty, value);
            }
        }

        public Path NormalPath { get; private set; }

        public Path PressedPath { get; private set; }

        public Grid LayoutRoot { get; private set; }

        public PathButton()
        {
            this.DefaultStyleKey = typeof(PathButton);
        }

        /// <summary>
        /// The base template is applied first. Parts that are missing or of another type become
        /// null, and the binding step skips them.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();


            this.NormalPath = GetTemplateChild(NormalPathElement) as Path;

            this.PressedPath = GetTemplateChild(PressedPathElement) as Path;

            this.LayoutRoot = GetTemplateChild(LayoutRootElement) as Grid;

            UpdateBinding();
        }

        /// <summary>
        /// A null info, or one without PathData, leaves the current strings. Otherwise both strings
        /// are copied, the paths rebound, and BindingAction called last so it sees the rebuilt
        /// paths.
        /// </summary>
        protected override void OnButtonInfoChanged(DependencyPropertyChangedEventArgs e)
        {
            var info = e.NewValue as CustomButtonInfo;
            if (info != null && info.PathData != null)
            {
                this.NormalData = info.PathData.Normal;
                this.PressedData = info.PathData.Pressed;
                UpdateBinding();

                if (info.BindingAction != null)
                {
                    info.BindingAction(this);
                }
            }
            base.OnButtonInfoChanged(e);
        }

        public void UpdateBinding()
        {
            BindingNormalData();
            BindingPressedData();
        }

        /// <summary>
        /// When the path already has geometry and LayoutRoot exists, the Path is replaced by a
        /// fresh copy rather than rebound; otherwise Data is bound in place. A null or empty
        /// NormalData changes nothing, so the old geometry stays.
        /// </summary>
        void BindingNormalData()
        {
            if (this.NormalPath != null && !string.IsNullOrEmpty(this.NormalData))
            {
                if (this.NormalPath.Data != null && this.LayoutRoot != null)
                {

                    // The replacement is added at the end of LayoutRoot.Children, so it moves
                    // after the other children and takes no attached settings such as Grid row or
                    // column from the old path.
                    this.LayoutRoot.Children.Remove(this.NormalPath);

                    Path path = CreatePath(this.NormalPath);


                    // A binding with a Source and no path hands the string itself to Data.
                    Binding binding = new Binding() { Source = this.NormalData };

                    BindingOperations.SetBinding(path, Path.DataProperty, binding);

                    this.NormalPath = null;

                    // NormalPath now refers to the new element, so OnIsPressedChanged toggles it
                    // from here on.
                    this.NormalPath = path;

                    LayoutRoot.Children.Add(path);

                    // Forces a layout pass right away so the new path is measured before the
                    // method returns.
                    LayoutRoot.UpdateLayout();
                }
                else
                {
                    Binding binding = new Binding() { Source = this.NormalData };

                    BindingOperations.SetBinding(this.NormalPath, Path.DataProperty, binding);
                }
            }
        }

        void BindingPressedData()
        {
            if (this.PressedPath != null && !string.IsNullOrEmpty(this.PressedData))
            {
                if (this.PressedPath.Data != null && this.LayoutRoot != null)
                {

                    this.LayoutRoot.Children.Remove(this.PressedPath);

                    Path path = CreatePath(this.PressedPath);

                    Binding binding = new Binding() { Source = this.PressedData };

                    BindingOperations.SetBinding(path, Path.DataProperty, binding);

                    this.PressedPath = null;

                    this.PressedPath = path;

                    LayoutRoot.Children.Add(path);

                    LayoutRoot.UpdateLayout();
                }
                else
                {
                    Binding binding = new Binding() { Source = this.PressedData };

                    BindingOperations.SetBinding(this.PressedPath, Path.DataProperty, binding);
                }
            }
        }

        /// <summary>
        /// Copies only fill, stretch, alignment, margin, visibility and opacity; stroke, transforms
        /// and other settings of the old path are not carried over. Copying Visibility keeps the
        /// current pressed or normal look.
        /// </summary>
        Path CreatePath(Path oldOne)
        {
            Path path = new Path
            {
                Fill = oldOne.Fill,
                Stretch = oldOne.Stretch,
                HorizontalAlignment = oldOne.HorizontalAlignment,
                VerticalAlignment = oldOne.VerticalAlignment,
                Margin = oldOne.Margin,
                Visibility = oldOne.Visibility,
                Opacity = oldOne.Opacity,
            };

            return path;
        }

        /// <summary>
        /// Shows PressedPath and hides NormalPath while pressed, and the reverse on release; both
        /// parts must exist.
        /// </summary>
        protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            if (this.IsPressed)
            {
                this.NormalPath.Visibility = Visibility.Collapsed;
                this.PressedPath.Visibility = Visibility.Visible;
            }
            else
            {
                this.NormalPath.Visibility = Visibility.Visible;
                this.PressedPath.Visibility = Visibility.Collapsed;
            }
            base.OnIsPressedChanged(e);
        }
    }
}
