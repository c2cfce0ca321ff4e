/*
 * Pages through incoming SMS messages with their sender and recipient for GET requests. It uses
 * the same query parameters and defaults as the email list: optional status, startdate and
 * enddate, count defaulting to 500 and page to 0. The database receives page times count as the
 * offset. The rows are written as JSON, or as a CSV download named sms2email.csv when format=csv.
 */
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Model.Views;
using FileHelpers;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net;
using System.Web;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class SmsRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public SmsRequestHandler()
            : base("/api/sms2email")
        {

        }

        public override void HandleGetRequest(HttpListenerContext context)
        {
            var startDate = DateTime.MinValue;
            var endDate = DateTime.MaxValue;

            // A failed parse resets the out value to DateTime.MinValue, so enddate needs the
            // explicit fallback to MaxValue to leave the range open at the top.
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

            // Example: count=20&page=3 asks for 20 rows starting after the first 60.
            var sms = Database.GetIncomingSmsWithSenderAndRecipient(status, startDate, endDate, page * count, count);

            string response = string.Empty;

            switch (format)
            {
                case "csv":
                    response = CreateCsvResponse(sms);
                    context.Response.Headers.Add("Content-Disposition", "attachment;filename=sms2email.csv");
                    context.Response.ContentType = "text/csv";
                    break;
                default:
                    response = CreateJsonResponse(sms);
                    context.Response.ContentType = "text/json";
                    break;
            }

            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(response);
        }

        private string CreateCsvResponse(IEnumerable<IncomingSmsWithSenderAndRecipientView> sms)
        {
            // Unlike the email export, no field is cleared; each view object becomes one CSV
            // record as FileHelpers lays it out.
            var engine = new FileHelperEngine<IncomingSmsWithSenderAndRecipientView>();
            return engine.WriteString(sms);
        }

        private static string CreateJsonResponse(IEnumerable<IncomingSmsWithSenderAndRecipientView> sms)
        {
            string responseString = JsonConvert.SerializeObject(
                sms);
            return responseString;
        }
    }
}
