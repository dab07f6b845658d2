/*
 * Contract for an account binder: Bind starts the bind, and its outcome is reported through the
 * complete, failed or cancel event.
 */
using System;
using Elravex.Social.Weibo.Model;

namespace Elravex.Social.Weibo.Base
{
    public interface IWeiboBinder
    {
        event EventHandler<WeiboAccount> BindComplete;
        event EventHandler<Exception> BindFailed;
        event EventHandler BindCancel;

        void Bind();
    }
}
