/*
 * Runs the HTTP front end: Start builds a routing table from the request handlers supplied by
 * composition, then listens on port 9696 on a background task. Each request is handled on its own
 * task. There, Basic credentials are checked against the known users, and the request is then
 * routed by exact path, falling back to the handler registered under '*'. Handlers write their own
 * responses, while ProcessRequest maps authentication failures and other exceptions to status
 * codes and always closes the response.
 */
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Web.Handlers;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Elmerio.Galrodex.Web
{
    public class WebServer
    {
        /// <summary>
        /// Filled by composition, like ImportedRequestHandlers; both must be set before Start, or
        /// InitializeHandlers and Authenticate fail on null.
        /// </summary>
        [Import(typeof(IDatabase))]
        IDatabase database;

        [ImportMany(typeof(IHttpRequestHandler))]
        private List<IHttpRequestHandler> ImportedRequestHandlers { get; set; }

        private HttpListener server;

        private Dictionary<string, IHttpRequestHandler> handlers;

        private Dictionary<string, int> authenticationAttempts;

        /// <summary>
        /// One shared hash instance; Authenticate locks it because a HashAlgorithm instance must
        /// not be used by several threads at once.
        /// </summary>
        private MD5 md5;

        public WebServer()
        {
            this.md5 = System.Security.Cryptography.MD5.Create();
            this.authenticationAttempts = new Dictionary<string, int>();
        }

        #region "INITIALIZATION AND CLEANUP"
        public void Start()
        {
            InitializeHandlers();
            Task.Run(() => Listen());
        }

        private IHttpRequestHandler defaultHandler;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A '*' endpoint sets the fallback handler, and the last one found wins. For any other
        /// path the first handler registered keeps it, and later ones are only logged.
        /// </summary>
        private void InitializeHandlers()
        {
            handlers = new Dictionary<string, IHttpRequestHandler>();
            foreach (var handler in ImportedRequestHandlers)
            {
                if (handler.EndPoint == "*")
                {
                    defaultHandler = handler;
                    if (logger.IsTraceEnabled)
                        logger.Trace("Default http request handler registered: {0}", handler.GetType().Name);
                }
                else if (!handlers.ContainsKey(handler.EndPoint))
                {
                    handlers.Add(handler.EndPoint, handler);
                    if (logger.IsTraceEnabled)
                        logger.Trace("Http request handler endpoint '{0}' registered for '{1}'", handler.EndPoint, handler.GetType().Name);
                }
                else
                {
                    if (logger.IsWarnEnabled)
                        logger.Warn("Endpoint conflict in one the http request handlers, endpoint already in use. Handler: {0}, Endpoint: {1}", handler.GetType().Name, handler.EndPoint);
                }

            }
        }
        #endregion

        #region "Listening..."
        private void Listen()
        {
            // IgnoreWriteExceptions keeps write failures, such as a client closing early, from
            // raising exceptions in the handlers.
            server = new HttpListener() { IgnoreWriteExceptions = true };
            server.Prefixes.Add("http://+:9696/");
            server.AuthenticationSchemes = AuthenticationSchemes.Basic;
            server.Start();

            if (logger.IsTraceEnabled)
                logger.Trace("The web server is now listening on port 9696");

            while (server.IsListening)
            {
                // GetContext blocks until the next request; handing it to a task lets the loop
                // accept the next one at once.
                var context = server.GetContext();
                Task.Run(() => ProcessRequest(context));
            }
            server.Close();
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                Authenticate(context);

                IHttpRequestHandler handler;
                Uri uri = context.Request.Url;
                // Matching is exact on the path without the query: '/api/knownusers?format=csv'
                // reaches its handler, while '/api/knownusers/' falls to the default handler.
                if (handlers.ContainsKey(uri.AbsolutePath))
                    handler = handlers[uri.AbsolutePath];
                else
                    handler = defaultHandler;

                // Methods other than GET and POST call no handler and get an empty reply with the
                // default status.
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                        handler.HandleGetRequest(context);
                        break;

                    case "POST":
                        handler.HandlePostRequest(context);
                        break;
                }
            }
            catch (InvalidCredentialException)
            {
                // InvalidCredentialException derives from AuthenticationException, so its catch
                // must stay first; that way it gives 401 instead of the message text below.
                context.Response.StatusCode = 401;
            }
            catch (AuthenticationException ex)
            {
                // A locked account gets the exception message as the body, with the default
                // status.
                using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                    writer.Write(ex.Message);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                context.Response.Close();
            }
        }

        private void Authenticate(HttpListenerContext context)
        {
            var identity = (HttpListenerBasicIdentity)context.User.Identity;

            if (!identity.IsAuthenticated)
                throw new InvalidCredentialException("You must specify a username and password");

            byte[] passwordHash;
            lock (md5)
                passwordHash = md5.ComputeHash(
                    System.Text.Encoding.ASCII.GetBytes(identity.Password));

            // Temporary users are excluded, and the stored PasswordHash must equal the computed
            // MD5 bytes.
            var knownUser =
                database.QueryKnownUsers(u => !u.IsTemporary && u.EMailAddress == identity.Name && u.PasswordHash.SequenceEqual(passwordHash))
                .FirstOrDefault();

            if (knownUser == null)
                throw new InvalidCredentialException();

            if (database.UserHasWebRole(knownUser, "locked"))
                throw new AuthenticationException("Your account has been locked, please contact the administrator");
        }
        #endregion
    }
}
