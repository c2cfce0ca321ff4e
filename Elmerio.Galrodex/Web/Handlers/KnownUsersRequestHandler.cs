/*
 * Lists every known user sorted by Name in answer to GET on its endpoint. The reply is JSON by
 * default, or a CSV attachment named knownusers.csv when the query has format=csv. The list is
 * built once and passed to one of two private writers, and the result is written to the response
 * as text.
 */
using Elmerio.Galrodex.Model;
using FileHelpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class KnownUsersRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public KnownUsersRequestHandler()
            : base("/api/knownusers")
        {

        }

        public override void HandleGetRequest(HttpListenerContext context)
        {
            string format = context.Request.QueryString["format"];
            var knownUsers = Database.QueryKnownUsers(u => true)
                                     .OrderBy(u => u.Name)
                                     .ToList();

            string response = string.Empty;

            // Any other format value, including a missing one, falls through to JSON.
            switch (format)
            {
                case "csv":
                    response = CreateCsvResponse(knownUsers);
                    context.Response.Headers.Add("Content-Disposition", "attachment;filename=knownusers.csv");
                    context.Response.ContentType = "text/csv";
                    break;
                default:
                    response = CreateJsonResponse(knownUsers);
                    context.Response.ContentType = "text/json";
                    break;
            }

            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(response);
        }

        private string CreateJsonResponse(List<KnownUser> knownUsers)
        {
            return JsonConvert.SerializeObject(knownUsers);
        }

        private string CreateCsvResponse(List<KnownUser> knownUsers)
        {
            // FileHelpers turns each KnownUser into one CSV record, using the record layout
            // declared on that class.
            var engine = new FileHelperEngine<KnownUser>();
            return engine.WriteString(knownUsers);
        }
    }
}
