using System;

namespace Elravex.Utils
{
    /// <summary>
    /// Lets an event source hold its listener weakly: the event calls OnEvent, which hands on to
    /// OnEventAction while the instance lives, and detaches itself once it has been collected.
    /// </summary>
    public class WeakEventListener<TInstance, TSource, TEventArgs> where TInstance : class
    {
        readonly WeakReference _weakInstance;

        public WeakEventListener(TInstance instance)
        {
            if (instance == null)
                throw new ArgumentNullException("instance");
            _weakInstance = new WeakReference(instance);
        }

        public Action<TInstance, TSource, TEventArgs> OnEventAction { get; set; }

        public Action<WeakEventListener<TInstance, TSource, TEventArgs>> OnDetachAction { get; set; }

        public void OnEvent(TSource source, TEventArgs eventArgs)
        {
            var target = (TInstance)_weakInstance.Target;
            if (target != null)
            {
                if (OnEventAction != null)
                    OnEventAction(target, source, eventArgs);
            }
            else
            {
                Detach();
            }
        }

        public void Detach()
        {
            if (OnDetachAction != null)
            {
                OnDetachAction(this);
                OnDetachAction = null;
            }
        }
    }
}
