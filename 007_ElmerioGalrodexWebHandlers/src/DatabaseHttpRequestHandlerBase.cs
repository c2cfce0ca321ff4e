using Elmerio.Galrodex.Model;
using System.ComponentModel.Composition;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    public abstract class DatabaseHttpRequestHandlerBase : IHttpRequestHandler
    {
        [Import(typeof(IDatabase))]
        public IDatabase Database { get; set; }

        public string EndPoint { get; set; }

        protected DatabaseHttpRequestHandlerBase(string endPoint)
        {
            EndPoint = endPoint;
        }

        public virtual void HandleGetRequest(HttpListenerContext context)
        {
            context.Response.StatusCode = 405;
        }

        public virtual void HandlePostRequest(HttpListenerContext context)
        {
            context.Response.StatusCode = 405;
        }
    }
}
