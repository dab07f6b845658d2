/*
 * Base control for account binding: a subclass overrides Bind and calls the protected On methods
 * to raise the matching IWeiboBinder events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;

namespace Elravex.Social.Weibo.View
{
    public class OAuthBaseControl : UserControl, IWeiboBinder
    {
        public event EventHandler<WeiboAccount> BindComplete;
        public event EventHandler<Exception> BindFailed;
        public event EventHandler BindCancel;

        /// <summary>
        /// Does nothing here, so a subclass has to override it for a call to start anything.
        /// </summary>
        public virtual void Bind() { }

        protected void OnBindComplete(WeiboAccount info)
        {
            // The handler is copied to a local first, so if it is removed between the null check
            // and the call, the call still has a handler to invoke.
            EventHandler<WeiboAccount> handler = BindComplete;
            if (handler != null) { handler(this, info); }
        }

        protected void OnBindFailed(Exception ex)
        {
            EventHandler<Exception> handler = BindFailed;
            if (handler != null) { handler(this, ex); }
        }

        protected void OnBindCancel()
        {
            EventHandler handler = BindCancel;
            // Subscribers get a new EventArgs, never null.
            if (handler != null) { handler(this, new EventArgs()); }
        }
    }
}
