/*
 * Answers GET with one incoming email, together with its sender and recipient and its delivery
 * attempts. Both are looked up by the numeric id query value and serialized together as JSON under
 * the properties Mail and ValidationAttempts.
 */
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Model.Views;
using FileHelpers;
using Newtonsoft.Json;
using NLog;
using System.ComponentModel.Composition;
using System.Net;
using System.Web;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class MailDetailsRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public MailDetailsRequestHandler()
            : base("/api/email2sms/details")
        {

        }

        public override void HandleGetRequest(HttpListenerContext context)
        {
            int id;
            if (!int.TryParse(context.Request.QueryString["id"], out id))
                return;
            // No existence check is made, so an unknown id is serialized as whatever the two
            // lookups return.
            var mail = Database.GetIncomingEMailWithSenderAndRecipient(id);
            var deliveryAttempts = Database.QueryDeliveryAttempt(d => d.IncomingEMailId == id);
            string responseString = JsonConvert.SerializeObject(new
            {
                Mail = mail,
                ValidationAttempts = deliveryAttempts
            });
            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(responseString);
        }
    }
}
