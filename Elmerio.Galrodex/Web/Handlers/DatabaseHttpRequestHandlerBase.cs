/*
 * Base for HTTP handlers that work on the database. It keeps the endpoint path and an IDatabase
 * that MEF fills in, answers 405 to GET and POST unless a subclass overrides them, and gives
 * subclasses an administrator check to call before they act.
 */
using Elmerio.Galrodex.Model;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    public abstract class DatabaseHttpRequestHandlerBase : IHttpRequestHandler
    {
        /// <summary>
        /// MEF composition sets this through the Import. It stays null until the handler has been
        /// composed.
        /// </summary>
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

        /// <summary>
        /// Whether the authenticated web user has the Administrator role; answers 403 when not.
        /// </summary>
        protected bool IsAdministrator(HttpListenerContext context)
        {
            // Matches known users who are not temporary and whose e-mail address equals the
            // authenticated identity name. One of them having the role is enough.
            var users = Database.QueryKnownUsers(u => !u.IsTemporary && u.EMailAddress == context.User.Identity.Name).ToList();
            if (users.Any(u => Database.UserHasWebRole(u, "Administrator")))
                return true;
            context.Response.StatusCode = 403;
            return false;
        }
    }
}
