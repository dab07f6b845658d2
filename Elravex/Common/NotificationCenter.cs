/*
 * Routes named notifications from posters to subscribed handlers, passing back a per-subscription
 * cookie. Each subscription keeps only a weak reference to its delegate's target plus the method,
 * so subscribing does not keep the target alive. A post rebuilds each delegate from those parts,
 * and subscriptions whose target has been collected are pruned afterwards. Posting copies the
 * handler list under the lock and runs the handlers on the caller's thread with the lock released.
 * AddEventObserver bridges an ordinary .NET event into this scheme by compiling a handler that
 * re-posts each raised event under the event's name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Elravex.Common
{
    /// <summary>
    /// 应用通知消息
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// 通知事件的名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 发送通知消息的发送者
        /// </summary>
        public object Sender { get; set; }
        /// <summary>
        /// 用户自定义的信息
        /// </summary>
        public object UserInfo { get; set; }
    }

    /// <summary>
    /// 通知中心的处理方法的签名
    /// </summary>
    /// <param name="notification">通知中心发送的通知消息</param>
    /// <param name="cookie">订阅者保存的特定信息</param>
    /// 通知中心的处理方法的签名
    public delegate void NotificationDelegate(Notification notification,object cookie);

    /// <summary>
    /// Notification Center based on Weak Event pattern
    /// </summary>
    /// 实现了订阅/发布, 通知/观察等模式
    public class NotificationCenter
    {
        /// <summary>
        /// One subscription holds the handler's target (weakly), its method and the subscriber's
        /// cookie. Because only the target is referenced, the subscription lasts only while
        /// something else keeps that target alive.
        /// </summary>
        private class WeakNotificationHandler
        {
            private readonly WeakReference _targetReference;
            private readonly MethodInfo _method;
            public object Cookie { get; set; }
            public WeakNotificationHandler(NotificationDelegate selector,object cookie=null)
            {
                // With trackResurrection true, the reference keeps returning the target until it
                // is reclaimed, including after its finalizer has run.
                _targetReference = new WeakReference(selector.Target, true);
                _method = selector.Method;
                Cookie = cookie;
            }

            public bool OnEvent(Notification notify)
            {
                var target = _targetReference.Target;
                // Static methods have no target, so they are always invoked and never pruned.
                if (target != null || _method.IsStatic)
                {
                    // Action<Notification, object> has the same shape as NotificationDelegate, so
                    // the method binds to it. If binding fails the result is null and the call is
                    // skipped, but true is still returned and the subscription stays.
                    var action =
                        Delegate.CreateDelegate(typeof(Action<Notification,object>), target, _method, throwOnBindFailure: false) as Action<Notification,object>;
                    if (action != null)
                    {
                        action.Invoke(notify,Cookie);
                    }
                    return true;
                }

                // False tells PostNotification that the instance target is gone, so the entry gets
                // removed.
                return false;
            }

            /// <summary>
            /// This is null once the target has been collected. FindHandler and RemoveObserver
            /// compare it by reference against the caller's object.
            /// </summary>
            public Object Target {
                get {
                    return _targetReference.Target;
                }
            }
        }

        /// <summary>
        /// 动态按照指定类型的事件注册响应
        /// </summary>
        /// <param name="selector">处理通知的方法</param>
        /// <param name="targetType">要注册的实例类型</param>
        /// <param name="eventName">要注册的事件名</param>
        /// <param name="target">如果实例是静态的类型的话，为null，否则为要注册的实例</param>
        /// 参考:http://stackoverflow.com/questions/4409145/subscribe-to-any-event-of-a-particular-object-without-reflection-boxing-or-wri
        public void AddEventObserver(NotificationDelegate selector, Type targetType, string eventName, Object target = null)
        {
            // Any failure is swallowed, such as an unknown event name making GetEvent return null.
            // With a debugger attached, execution breaks there instead.
            try {
                EventInfo evt = targetType.GetEvent(eventName);

                // DynamicHandler is private, hence the NonPublic flag.
                MethodInfo upMethod = GetType().GetMethod("DynamicHandler", BindingFlags.Instance | BindingFlags.NonPublic);

                var sender = Expression.Parameter(typeof(object), "sender");
                var e = Expression.Parameter(typeof(EventArgs), "e");

                var handlerType = evt.EventHandlerType;
                var notificationCenter = Expression.Constant(this);
                // Builds the body this.DynamicHandler(sender, new DynamicEventArgs(e, eventName)),
                // capturing this center and the event name as constants.
                var upCall = Expression.Call(notificationCenter, upMethod, sender, Expression.New(typeof(DynamicEventArgs).GetConstructor(new[] { typeof(EventArgs), typeof(string) }), e, Expression.Constant(eventName)));

                // The lambda is compiled to the event's own delegate type so that AddEventHandler
                // accepts it.
                var handler = Expression.Lambda(handlerType, upCall, sender, e).Compile();

                // target is null for a static event.
                evt.AddEventHandler(target, handler);
                // The compiled handler is stored as the subscription's cookie. RemoveEventObserver
                // reads it back to detach the event, and the selector receives it as its second
                // argument. The selector gets the event's sender as Sender and its EventArgs as
                // UserInfo.
                AddObserver(selector, eventName, handler);
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        /// <summary>
        /// Carries the raised event's arguments together with the event name the compiled handler
        /// was built for.
        /// </summary>
        class DynamicEventArgs : EventArgs
        {
            public EventArgs OriginalEventArgs { get; set; }
            public string EventName { get; set; }
            public DynamicEventArgs(EventArgs originalEventArgs, string eventName)
            {
                this.OriginalEventArgs = originalEventArgs;
                this.EventName = eventName;
            }
        }

        // 以name为通知名发出通知
        private void DynamicHandler(object sender, DynamicEventArgs e)
        {
            string name = e.EventName;
            // The original EventArgs becomes UserInfo, so observers of the event name receive it
            // there.
            PostNotification(name, sender, e.OriginalEventArgs);
        }

        /// <summary>
        /// 通过指定的实例类型和事件名的方式移除一个实例注册指定的事件
        /// </summary>
        /// <param name="obj">要移除的实例</param>
        /// <param name="targetType">要移除的实例的类型</param>
        /// <param name="eventName">要移除的实例的事件名</param>
        /// <param name="target">如果实例是静态的类型的话，为null，否则为要移除的实例</param>
        public void RemoveEventObserver(object obj,Type targetType, string eventName,object target = null)
        {
            // Every exception here is swallowed. That includes the ones FindHandler throws for an
            // empty name or a null obj, and the null event returned for an unknown name.
            try {
                var ei = targetType.GetEvent(eventName);

                // obj is matched against the targets of the subscriptions under eventName, that
                // is, the object whose method was passed as selector, not the event source.
                var handler = FindHandler(obj, eventName);
                if (handler != null)
                {
                    // Only subscriptions added by AddEventObserver carry a Delegate cookie; for
                    // any other subscription the cast yields null.
                    ei.RemoveEventHandler(target, handler.Cookie as Delegate);
                }
            } catch {

            }
        }

        // 根据name参数在字典里面找合适的选择，有则返回，无则为null
        private WeakNotificationHandler FindHandler(object obj,string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            lock (_lockObj)
            {
                if (mNotifyCollection.ContainsKey(name))
                {
                    var actions = mNotifyCollection[name];
                    if (actions != null && actions.Count > 0)
                    {
                        // The first entry of this target under the name.
                        return actions.FirstOrDefault(h => h.Target == obj);
                    }
                }
                return null;
            }
            
        }


        /// <summary>
        /// 通知中心单实例
        /// </summary>
        public static NotificationCenter Default
        {
            get
            {
                // Created once by the static field initializer. The constructor stays public, so
                // separately created centers keep their own subscriptions.
                return _default;
            }
        }

        private readonly object _lockObj = new object();
        /// <summary>
        /// Maps a notification name to its subscriptions in the order they were added. Lists are
        /// never removed from the dictionary, even when emptied.
        /// </summary>
        private readonly Dictionary<string, List<WeakNotificationHandler>> mNotifyCollection;
        private static readonly NotificationCenter _default = new NotificationCenter();

        /// <summary>
        /// 构造函数
        /// </summary>
        public NotificationCenter()
        {

            mNotifyCollection = new Dictionary<string, List<WeakNotificationHandler>>();
        }

        /// <summary>
        /// 添加订阅者
        /// </summary>
        /// <param name="selector">订阅通知的方法</param>
        /// <param name="name">订阅消息的名称</param>
        /// <param name="cookie">订阅者向通知中心注册的时候，指定的信息，通知中心通知订阅者时，可以回传该信息</param>
        public void AddObserver(NotificationDelegate selector, string name, object cookie = null)
        {
            // Both arguments are checked before the lock is taken: name must be non-empty and
            // selector non-null.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (selector == null)
            {
                throw new ArgumentNullException("selector");
            }

            lock (_lockObj)
            {
                // Duplicates are allowed: adding the same selector twice under one name makes each
                // post call it twice.
                List<WeakNotificationHandler> actions = null;
                // 字典中是否存在name的切面集合
                if (mNotifyCollection.ContainsKey(name))
                {
                    // 存在，直接赋值
                    actions = mNotifyCollection[name];
                }
                else
                {
                    // 不存在，则实例化切面
                    actions = new List<WeakNotificationHandler>();
                    //添加切面集合到字典集合
                    mNotifyCollection[name] = actions;
                }
                //添加Handler到切面集合中
                actions.Add(new WeakNotificationHandler(selector, cookie));
            }
        }

        /// <summary>
        /// 发送通知
        /// </summary>
        /// <param name="notify">通知消息</param>
        public void PostNotification(Notification notify)
        {
            // Both checks throw before any handler runs, so a notification without a Name is never
            // delivered.
            if (notify == null)
            {
                throw new ArgumentNullException("Notification");
            }
            if (string.IsNullOrEmpty(notify.Name))
            {
                throw new ArgumentNullException("Name");
            }
            // The lock is released while handlers run, so handlers and other threads may post
            // or subscribe meanwhile.
            lock (_lockObj)
            {
                //检查通知名称索引column是否存在切面集合
                if (mNotifyCollection.ContainsKey(notify.Name))
                {
                    //根据名称，取出切面集合
                    var actions= mNotifyCollection[notify.Name];
                    //切面集合存在数据则进行遍历，将数据返回给对应的方法
                    if(actions != null&& actions.Count > 0)
                    {
                        // Subscriptions reporting a collected target are gathered here and removed
                        // only after the loop, once the lock is held again.
                        List<WeakNotificationHandler> actionToRemoves = new List<WeakNotificationHandler>();
                        //clone a new list to avoid the "Collection was modified, enumeration operation may not execute" issue
                        List<WeakNotificationHandler> refs = new List<WeakNotificationHandler>(actions.Count);
                        refs.AddRange(actions);

                        // This exits the lock taken by the enclosing lock statement. The finally
                        // re-enters it so that the statement's own exit stays balanced.
                        Monitor.Exit(_lockObj);
                        try
                        {
                            for (int i = 0; i < refs.Count; i++)
                            {
                                var action = refs[i];
                                // Handlers run in subscription order on the posting thread. If one
                                // throws, the exception leaves PostNotification after the lock is
                                // re-entered, the remaining handlers in the copy are not called
                                // and no pruning happens.
                                bool result = action.OnEvent(notify);
                                if (!result)
                                {
                                    actionToRemoves.Add(action);
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Enter(_lockObj);
                        }

                        // Example: with three subscriptions whose second target was collected, the
                        // first and third run and only the second is dropped here.
                        if (actionToRemoves.Count > 0)
                        {
                            foreach (var action in actionToRemoves)
                            {
                                // This removes from the live list, which may have changed while
                                // unlocked. Remove matches by reference, so an entry already taken
                                // out by RemoveObserver is simply not found.
                                actions.Remove(action);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 根据name发送通知
        /// </summary>
        /// <param name="name">发送的通知的名称</param>
        /// <param name="sender">发送通知的发送者</param>
        public void PostNotification(string name, object sender)
        {
            // Builds a Notification with no UserInfo.
            PostNotification(new Notification { Name = name, Sender = sender });
        }

        /// <summary>
        /// 根据name发送通知
        /// </summary>
        /// <param name="name">发送的通知的名称</param>
        /// <param name="sender">发送通知的发送者</param>
        /// <param name="userInfo">用户自定义的通知</param>
        public void PostNotification(string name, object sender, object userInfo)
        {
            PostNotification(new Notification { Name = name, Sender = sender, UserInfo = userInfo });
        }

        /// <summary>
        /// 移除观察者
        /// </summary>
        /// <param name="observer">要移除的观察者</param>
        public void RemoveObserver(object observer)
        {
            if (observer == null)
            {
                throw new ArgumentNullException("observer");
            }

            // Subscriptions whose target was already collected have a null Target and do not
            // match; they stay until a post prunes them. Emptied lists stay in the dictionary.
            lock (_lockObj)
            {
                // 遍历每一个切面
                foreach (var action in mNotifyCollection.Values)
                {
                    // 在切面中找到和observer一致的成员
                    // 如果找到，就移除
                    action.RemoveAll(h => h.Target == observer);
                }
            }
        }

        /// <summary>
        /// 移除观察者
        /// </summary>
        /// <param name="observer">要移除的观察者</param>
        /// <param name="name">要移除的关于特定消息的观察者</param>
        public void RemoveObserver(object observer, string name)
        {
            if (observer == null)
            {
                throw new ArgumentNullException("observer");
            }

            lock (_lockObj)
            {
                // A null name makes the dictionary lookup throw ArgumentNullException; an unknown
                // name does nothing.
                if (mNotifyCollection.ContainsKey(name))
                {
                    var actions = mNotifyCollection[name];
                    if (actions != null&&actions.Count>0)
                    {
                        // With no match, RemoveAll changes nothing.
                        actions.RemoveAll(h => h.Target == observer);
                    }
                }
            }
        }
    }
}
