/*
 * Routes one element's tap and manipulation events. Tap is passed straight through. A pinch step
 * goes to Pinched. A one-finger step goes to Draged first, and only if no listener sets IsHandled
 * does it go to the added handlers in order, stopping at the first that takes it. Every handler
 * hears each start so it can reset, and a completion goes to Pinched or to the first handler that
 * reports it finished a drag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Elravex.MediaEngine.Gesture
{
    /// <summary>
    /// Watches the manipulations of one element: a pinch goes to Pinched, a one-finger drag first
    /// to Draged and, unless that handles it, to the first added handler that takes it.
    /// </summary>
    public class PlayerGesture
    {
        private readonly List<IGestureHandler> _handlers = new List<IGestureHandler>();
        /// <summary>
        /// Set by the first pinch step of a manipulation and cleared at each start; it sends that
        /// manipulation's completion to Pinched instead of to the handlers.
        /// </summary>
        private bool _isPinching;

        public PlayerGesture(UIElement element)
        {
            element.Tap += (s, e) =>
            {
                if (Tap != null)
                {
                    Tap(s, e);
                }
            };
            element.ManipulationStarted += OnManipulationStarted;
            element.ManipulationDelta += OnManipulationDelta;
            element.ManipulationCompleted += OnManipulationCompleted;
        }

        public event RoutedEventHandler Tap;

        public event EventHandler<PlayerGestureEventArgs> Pinched;

        public event EventHandler<PlayerGestureEventArgs> Draged;

        public void Addhandler(IGestureHandler handler)
        {
            _handlers.Add(handler);
        }

        private void OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            _isPinching = false;
            foreach (var handler in _handlers)
            {
                handler.onManipulationStarted(sender, e);
            }
        }

        private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // After a pinch, later one-finger steps of the same manipulation still go to Draged
            // and the handlers, but its completion goes only to Pinched.
            if (e.PinchManipulation != null)
            {
                if (!_isPinching)
                {
                    _isPinching = true;
                    // Pinched gets Start once, just before the first Delta of the pinch.
                    Raise(Pinched, GestureAction.Start, e);
                }
                Raise(Pinched, GestureAction.Delta, e);
                return;
            }

            // Draged only ever receives Delta steps; a listener that sets IsHandled keeps the step
            // from every handler.
            if (Raise(Draged, GestureAction.Delta, e))
            {
                return;
            }

            foreach (var handler in _handlers)
            {
                handler.onManipulationDelta(sender, e);
                // The first handler that takes the step ends the loop, so earlier-added handlers
                // win and later ones never see it.
                if (handler.IsHandledDelta)
                {
                    break;
                }
            }
        }

        private void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (_isPinching)
            {
                // No manipulation step exists on completion, so the args carry null.
                Raise(Pinched, GestureAction.Complete, null);
                return;
            }

            foreach (var handler in _handlers)
            {
                handler.onManipulationCompleted(sender, e);
                // IsHandledComplete is true only for a handler that reported this drag's start, so
                // the first such handler ends it.
                if (handler.IsHandledComplete)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// True when a listener handled the gesture.
        /// </summary>
        private bool Raise(EventHandler<PlayerGestureEventArgs> handler, GestureAction action, ManipulationDeltaEventArgs manipulation)
        {
            // No listener counts as not handled, so the step goes on to the handlers.
            if (handler == null)
            {
                return false;
            }

            var args = new PlayerGestureEventArgs { Action = action, Manipulation = manipulation };
            handler(this, args);
            return args.IsHandled;
        }
    }
}
