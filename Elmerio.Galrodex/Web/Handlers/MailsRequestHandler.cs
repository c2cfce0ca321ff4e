/*
 * Pages through incoming emails with their sender and recipient for GET requests, filtered by
 * optional status, start date and end date from the query string. Missing or unparsable filters
 * fall back to an open date range, page 0 and 500 rows per page. The offset passed to the database
 * is page times count. The result is written as JSON, or as a CSV download named mail2sms.csv when
 * format=csv.
 */
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Model.Views;
using FileHelpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class MailsRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public MailsRequestHandler()
            : base("/api/email2sms")
        {

        }

        public override void HandleGetRequest(HttpListenerContext context)
        {
            var startDate = DateTime.MinValue;
            var endDate = DateTime.MaxValue;

            // TryParse leaves the out value at DateTime.MinValue on failure, so the reassignment
            // matters for enddate, which must fall back to MaxValue to keep the range open.
            if (!DateTime.TryParse(context.Request.QueryString["startdate"] ?? string.Empty, out startDate))
                startDate = DateTime.MinValue;
            if (!DateTime.TryParse(context.Request.QueryString["enddate"] ?? string.Empty, out endDate))
                endDate = DateTime.MaxValue;
            int count;
            if (!int.TryParse(context.Request.QueryString["count"], out count))
                count = 500;
            int page;
            if (!int.TryParse(context.Request.QueryString["page"], out page))
                page = 0;

            string format = context.Request.QueryString["format"];

            string status = context.Request.QueryString["status"];


            // Example: page=2&count=50 skips 100 rows and takes the next 50; status is passed
            // through as given, possibly null.
            var mail = Database.GetIncomingEMailsWithSenderAndRecipient(status, startDate, endDate, page * count, count);

            string response = string.Empty;

            switch (format)
            {
                case "csv":
                    response = CreateCsvResponse(mail);
                    context.Response.Headers.Add("Content-Disposition", "attachment;filename=mail2sms.csv");
                    context.Response.ContentType = "text/csv";
                    break;
                default:
                    response = CreateJsonResponse(mail);
                    context.Response.ContentType = "text/json";
                    break;
            }

            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(response);
        }

        private string CreateCsvResponse(IEnumerable<IncomingEMailWithSenderAndRecipientView> mails)
        {
            // Headers is blanked on each view object of a list copy before the FileHelpers engine
            // writes mails as CSV records.
            mails.ToList()
                .ForEach(m =>
                {
                    m.Headers = string.Empty;
                });
            var engine = new FileHelperEngine<IncomingEMailWithSenderAndRecipientView>();
            return engine.WriteString(mails);
        }

        private static string CreateJsonResponse(IEnumerable<IncomingEMailWithSenderAndRecipientView> mails)
        {
            string responseString = JsonConvert.SerializeObject(
                mails);
            return responseString;
        }
    }
}
