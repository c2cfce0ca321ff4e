/*
 * Contract the web server dispatches to, picking a handler by EndPoint and calling its GET or POST
 * method.
 */
using Elmerio.Galrodex.Model;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    public interface IHttpRequestHandler
    {
        void HandleGetRequest(HttpListenerContext context);

        void HandlePostRequest(HttpListenerContext context);

        string EndPoint {get;set;}
    }
}
