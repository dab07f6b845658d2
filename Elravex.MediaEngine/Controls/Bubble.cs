/*
 * A text bubble that sits over a screenshot and can be tapped into its edited state, which is
 * shown through visual states. Text and the edit flag are held in fields. OnApplyTemplate copies
 * them into the template once it exists, so values set before the template loads are still shown.
 * The bubble's edit button reopens text input for it, and DeleteSelf asks its weakly held panel to
 * remove it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elravex.Utils.Extensions;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// A text bubble over a screenshot. A tap selects it for editing: it can then be dragged, and
    /// its edit button opens the text input again.
    /// </summary>
    [TemplatePart(Name = BubbleControlElement.LayoutRoot, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = BubbleControlElement.TextContent, Type = typeof(TextBlock))]
    [TemplatePart(Name = BubbleControlElement.EditButton, Type = typeof(Button))]
    public class Bubble : Control, IPaintable
    {
        private string _text;
        /// <summary>
        /// Starts true, so a new bubble enters the edited state as soon as its template is applied.
        /// </summary>
        private bool _isEdit = true;
        private bool _isDrag;
        private TextBlock _textContent;

        public Bubble()
        {
            DefaultStyleKey = typeof(Bubble);
            // Position, scale and rotation all come from this one transform, set here once;
            // changing its fields moves the bubble without replacing the render transform.
            RenderTransform = Transform;
            Tap += Bubble_Tap;
        }

        public WeakReference<BubblePanel> WeakOwner { get; set; }

        public CompositeTransform Transform { get; } = new CompositeTransform();

        /// <summary>
        /// Also kept in _text, because the text may be set before the template's TextBlock exists;
        /// OnApplyTemplate pushes it in then.
        /// </summary>
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                if (_textContent != null)
                {
                    _textContent.Text = value;
                }
            }
        }

        public bool IsEdit
        {
            get { return _isEdit; }
            set
            {
                _isEdit = value;
                // The visual state is entered on every set, even for an unchanged value, which is
                // what lets OnApplyTemplate reapply the stored flag.
                this.GoToVisualState(value ? BubbleVisualStates.EditStates.Edited : BubbleVisualStates.EditStates.UnEdited);
            }
        }

        public bool IsDrag
        {
            get { return _isDrag; }
            set
            {
                _isDrag = value;
                this.GoToVisualState(value ? BubbleVisualStates.DragStates.Draged : BubbleVisualStates.DragStates.UnDraged);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _textContent = GetTemplateChild(BubbleControlElement.TextContent) as TextBlock;
            // Copies any text set before the template existed into the newly found TextBlock.
            Text = _text;
            var editButton = GetTemplateChild(BubbleControlElement.EditButton) as Button;
            if (editButton != null)
            {
                // Each click creates a fresh text input and hands it this bubble to edit.
                editButton.Click += (s, e) => new BubbleTextInput().EditBubble(this);
            }
            // Visual states exist only once the template is applied, so the edit flag stored
            // earlier is reapplied here.
            IsEdit = _isEdit;
        }

        public void DeleteSelf()
        {
            BubblePanel owner;
            // The owner is held weakly; if it was never set or has been collected, deleting does
            // nothing.
            if (WeakOwner != null && WeakOwner.TryGetTarget(out owner))
            {
                owner.DeleteBubble(this);
            }
        }

        private void Bubble_Tap(object sender, GestureEventArgs e)
        {
            IsEdit = true;
            // Marking the tap handled keeps it from going on to the elements under the bubble.
            e.Handled = true;
        }
    }
}
