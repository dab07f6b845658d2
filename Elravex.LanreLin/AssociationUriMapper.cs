/*
 * Routes incoming app launch URIs to pages by asking a fixed list of handlers in turn. The first
 * handler that claims the decoded URI decides the result. If that handler gives no URI, the
 * original is kept and later handlers are not tried.
 */
using System;
using System.Collections.Generic;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using Elravex.Utils;

namespace Elravex.LanreLin
{
    internal class AssociationUriMapper : UriMapperBase
    {
        private readonly List<IUriMapHandler> _handlerList= new List<IUriMapHandler>(); 

        public AssociationUriMapper()
        {
            _handlerList.Add(new FileExtensionMap());
            _handlerList.Add(new ProtocolMap());
        }

        public override Uri MapUri(Uri uri)
        {
            // Decoded first so that handlers match and pull out query values as plain text.
            var url = System.Net.HttpUtility.UrlDecode(uri.ToString());
            foreach(var handler in _handlerList)
            {
                if(handler.IsHandled(url))
                {
                    var u= handler.GetMapedUri(url);
                    if(u!=null)
                    {
                        return u;
                    }
                    break;
                }
            }
            return uri;
        }
    }
}
