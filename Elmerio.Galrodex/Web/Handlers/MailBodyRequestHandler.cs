/*
 * Returns the body text of one incoming email, found by the numeric id query value, as a JSON
 * object with a single Body property.
 */
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Model.Views;
using FileHelpers;
using Newtonsoft.Json;
using NLog;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Web;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class MailBodyRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public MailBodyRequestHandler()
            : base("/api/email2sms/body")
        {

        }

        public override void HandleGetRequest(HttpListenerContext context)
        {
            int id;
            // A missing or non-numeric id ends the method with no body and no status change, so
            // the server closes an empty reply.
            if (!int.TryParse(context.Request.QueryString["id"], out id))
                return;

            var mail = Database.QueryIncomingEMail(m => m.Id == id).FirstOrDefault();
            // An id with no matching email gets status 500 and no body.
            if (mail != null)
            {
                string responseString = JsonConvert.SerializeObject(new { Body = mail.Body });

                using (var stream = new System.IO.StreamWriter(context.Response.OutputStream))
                    stream.Write(responseString);
            }
            else
                context.Response.StatusCode = 500;
        }
    }
}
