/*
 * Contract for deciding whether a URL is handled and mapping it.
 */
using System;

namespace Elravex.LanreLin
{
    interface IUriMapHandler
    {
        bool IsHandled(string url);

        Uri GetMapedUri(string url);
    }
}
