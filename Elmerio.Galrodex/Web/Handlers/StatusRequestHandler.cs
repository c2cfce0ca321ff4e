/*
 * Reports delivery status for GET requests by serializing whatever the database's delivery status
 * query returns as JSON.
 */
using Elmerio.Galrodex.Model;
using FileHelpers;
using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Web;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class StatusRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public StatusRequestHandler()
            : base("/api/status")
        {

        }

        /// <summary>
        /// Gets the count by enumerating the email status query; the SMS method that follows does
        /// the same for incoming SMS.
        /// </summary>
        private int CountIncomingEMailsWithStatus(DeliveryStatusValue status)
        {
            return Database.QueryIncomingEMailWithStatus(status)
                           .Count();
        }

        private int CountIncomingSmsWithStatus(DeliveryStatusValue status)
        {
            return Database.QueryIncomingSmsWithStatus(status)
                           .Count();
        }

        public override void HandleGetRequest(HttpListenerContext context)
        {
            // No query string is read, so every GET runs the same query and returns its current
            // result.
            var status = Database.QueryDeliveryStatus();

            string responseString = JsonConvert.SerializeObject(status);

            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(responseString);
        }
    }
}
