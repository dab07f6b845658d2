/*
 * Radio button whose template supplies a checked and an unchecked Path icon, with a PathData
 * string property for icon data. The parts are read after the template is applied, and nothing in
 * this class assigns their geometry or visibility.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Elravex.MediaEngine.Controls
{
    [TemplatePart(Name = "UnCheckIcon", Type = typeof(Path))]
    [TemplatePart(Name = "CheckIcon", Type = typeof(Path))]
    public class PathRadioButton : RadioButton
    {
        public const string CheckPathElement = "CheckIcon";
        public const string UnCheckPathElement = "UnCheckIcon";

        /// <summary>
        /// Identifies the PathData dependency property.
        /// </summary>
        public static readonly DependencyProperty PathDataProperty =
                DependencyProperty.Register("PathData", typeof(string), typeof(PathRadioButton), new PropertyMetadata(string.Empty,
                    new PropertyChangedCallback(
                        (s, e) =>
                        {
                            var radioButton = s as PathRadioButton;
                            if (radioButton != null)
                            {
                                radioButton.OnPathDataChanged(e);
                            }
                        })));

        private void OnPathDataChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Gets or sets icon data
        /// </summary>
        public string PathData
        {
            get
            {
                string icon = GetValue(PathDataProperty) as string;
                return icon;
            }
            set
            {
                SetValue(PathDataProperty, value);
            }

        }

        public Path CheckedPath { get; private set; }

        public Path UnCheckedPath { get; private set; }

        public PathRadioButton()
        {
            this.DefaultStyleKey = typeof(PathRadioButton);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each property is null when its named part is missing or is not a Path.
            this.CheckedPath = GetTemplateChild(CheckPathElement) as Path;
            this.UnCheckedPath = GetTemplateChild(UnCheckPathElement) as Path;
        }
    }
}
