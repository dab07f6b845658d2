/*
 * A canvas that holds Bubble children, creates them from entered text, and lets the user drag a
 * bubble that is in edit mode. Gesture handlers are attached on Loaded and detached on Unloaded.
 * Each ManipulationDelta compares the previous drag flag with whether the delta is a pinch to tell
 * drag start, move and end apart. At the start it finds the touched bubble by walking up visual
 * parents, then moves it by the translation mapped through its rotation and scale. Setting IsEdit
 * to false clears the edit and drag flags of every Bubble among its logical children.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using Microsoft.Phone.Controls;
namespace Elravex.MediaEngine.Controls
{
    public class BubblePanel : Canvas
    {
        /// <summary>
        /// Defaults to true; only a change to false does any work.
        /// </summary>
        public static readonly DependencyProperty EditProperty =
            DependencyProperty.Register("EditProperty", typeof(bool), typeof(BubblePanel),
            new PropertyMetadata(true,
                (d, e) =>
                {
                    BubblePanel o = d as BubblePanel;
                    if (null != o)
                    {
                        var oldValue = (bool)e.OldValue;
                        var newValue = (bool)e.NewValue;
                        o.OnEditChanged(oldValue, newValue);
                    }
                }));
        /// <summary>
        /// True from the first non-pinch delta until the manipulation completes or a pinch delta
        /// arrives.
        /// </summary>
        private bool isDrag;

        /// <summary>
        /// Fixed at drag start and true only when the touched bubble exists and is in edit mode; it
        /// gates every move.
        /// </summary>
        private bool isGestureOnBubble;

        private void OnEditChanged(bool oldValue, bool newValue)
        {
            if (!newValue)
            {
                this.SetUnEdit();
            }
        }

        public bool IsEdit
        {
            get { return (bool)GetValue(EditProperty); }
            set { SetValue(EditProperty, value); }
        }

        public Bubble CurrentDragItem { get; private set; }

        public BubblePanel()
        {
            this.Loaded += new RoutedEventHandler(BubblePanel_Loaded);
            this.Unloaded += new RoutedEventHandler(BubblePanel_Unloaded);
        }

        private void BubblePanel_Unloaded(object sender, RoutedEventArgs e)
        {
            UninitialGesture();
        }

        private void BubblePanel_Loaded(object sender, RoutedEventArgs e)
        {
            InitialGesture();
        }

        private void InitialGesture()
        {
            // Both flags are reset so a gesture cut off by an unload does not carry over into the
            // next load.
            isDrag = false;
            isGestureOnBubble = false;
            this.ManipulationStarted += new EventHandler<ManipulationStartedEventArgs>(BubblePanel_ManipulationStarted);
            this.ManipulationDelta += new EventHandler<ManipulationDeltaEventArgs>(BubblePanel_ManipulationDelta);
            this.ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(BubblePanel_ManipulationCompleted);
        }

        private void UninitialGesture()
        {
            // Removing a new delegate works because delegates compare equal by target and method.
            this.ManipulationStarted -= new EventHandler<ManipulationStartedEventArgs>(BubblePanel_ManipulationStarted);
            this.ManipulationDelta -= new EventHandler<ManipulationDeltaEventArgs>(BubblePanel_ManipulationDelta);
            this.ManipulationCompleted -= new EventHandler<ManipulationCompletedEventArgs>(BubblePanel_ManipulationCompleted);
        }

        public void CreateBubble()
        {
            BubbleTextInput inputer = new BubbleTextInput();
            // The callback receives the entered text; null or empty text creates nothing.
            inputer.Show(inputString =>
            {
                if (!string.IsNullOrEmpty(inputString))
                {
                    // Keeps the last non-empty text for HasText; SetTextNull clears it.
                    InputString = inputString;
                    Bubble b = new Bubble();
                    b.WeakOwner = new WeakReference<BubblePanel>(this);
                    // Places the new bubble's origin at the panel's centre through its
                    // translation.
                    b.Transform.TranslateX = this.ActualWidth / 2;
                    b.Transform.TranslateY = this.ActualHeight / 2;
                    b.Text = inputString;
                    this.Children.Add(b);
                    // Forces measure and arrange now, so the new bubble's layout is up to date
                    // straight away.
                    this.UpdateLayout();
                }
            });

        }

        public string InputString { get; set; }

        public void DeleteBubble(Bubble bubble)
        {
            this.Children.Remove(bubble);
            this.UpdateLayout();
        }

        /// <summary>
        /// 设定为非编辑状态
        /// </summary>
        public void SetUnEdit()
        {
            // The bubbles are copied into a list before their flags are changed.
            var elements = this.GetLogicalChildrenBreadthFirst().OfType<Bubble>().ToList();
            foreach (var element in elements)
            {
                element.IsEdit = false;
                element.IsDrag = false;
            }
        }

        public bool HasText()
        {
            return !string.IsNullOrEmpty(InputString);
        }

        public void SetTextNull()
        {
            InputString = null;
        }

        #region 手势处理
        private void BubblePanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (isDrag)
            {
                isDrag = false;
                this.OnDragCompleted();
            }
        }

        /// <summary>
        /// 拖动
        /// </summary>
        private void BubblePanel_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            try
            {
                bool beforeIsDrag = isDrag;
                // A non-pinch delta counts as dragging. false→true starts a drag, true→true moves,
                // and true→false ends it when a pinch begins.
                isDrag = e.PinchManipulation == null;
                if (beforeIsDrag && !isDrag)
                {
                    OnDragCompleted();
                }
                if (beforeIsDrag && isDrag)
                {
                    this.OnDragDelta(sender, e);
                }
                if (!beforeIsDrag && isDrag)
                {
                    // The bubble is chosen once at drag start, and later deltas keep moving that
                    // same bubble.
                    CurrentDragItem = this.FindBubble(e.ManipulationContainer as FrameworkElement);
                    isGestureOnBubble = CurrentDragItem != null && CurrentDragItem.IsEdit;
                    this.OnDragStarted();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 开始拖拽
        /// </summary>
        private void BubblePanel_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
        }

        private Bubble FindBubble(FrameworkElement dragItem)
        {
            // Walks up the visual parents recursively and returns null when it reaches the root
            // without meeting a Bubble.
            if (dragItem is Bubble) return dragItem as Bubble;
            FrameworkElement parent = dragItem.GetVisualParent();
            if (parent != null) return this.FindBubble(parent);
            return null;
        }

        private void OnDragDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (isGestureOnBubble)
            {
                // The delta is given in the bubble's own space, so it is mapped by the bubble's
                // rotation and scale before being added to its translation. With Rotation 90 and
                // scale 1, a delta of (10, 0) becomes (0, 10).
                var deltaTranslation = this.GetTransformNoTranslation(CurrentDragItem.Transform).Transform(e.DeltaManipulation.Translation);
                CurrentDragItem.Transform.TranslateX += deltaTranslation.X;
                CurrentDragItem.Transform.TranslateY += deltaTranslation.Y;
            }
        }

        private void OnDragCompleted()
        {
            // Also false when the drag began off a bubble or on one not in edit mode, so no flag
            // is touched then.
            if (isGestureOnBubble && CurrentDragItem != null)
            {
                CurrentDragItem.IsDrag = false;
            }
        }

        private void OnDragStarted()
        {
            if (isGestureOnBubble && CurrentDragItem != null)
            {
                CurrentDragItem.IsDrag = true;
            }
        }

        /// <summary>
        /// Same rotation and scale as the given transform but zero centre and translation, so it maps
        /// direction only.
        /// </summary>
        private GeneralTransform GetTransformNoTranslation(CompositeTransform transform)
        {
            return new CompositeTransform
            {
                Rotation = transform.Rotation,
                ScaleX = transform.ScaleX,
                ScaleY = transform.ScaleY,
                CenterX = 0,
                CenterY = 0,
                TranslateX = 0,
                TranslateY = 0
            };
        }

        /// <summary>
        /// Removes every child of the canvas, not only bubbles.
        /// </summary>
        internal void ClearAllBubbles()
        {
            this.Children.Clear();
        }
        #endregion
    }
}
