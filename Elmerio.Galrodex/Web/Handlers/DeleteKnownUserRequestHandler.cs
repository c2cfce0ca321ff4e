/*
 * Deletes one known user over POST for administrators. The JSON body is read as a KnownUser, and
 * only its Id is used to find the stored record. The reply is the JSON literal true when a record
 * was found and deleted, and false otherwise.
 */
using Elmerio.Galrodex.Model;
using Newtonsoft.Json;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class DeleteKnownUserRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public DeleteKnownUserRequestHandler()
            : base("/api/knownusers/delete")
        {

        }

        public override void HandlePostRequest(HttpListenerContext context)
        {
            if (!IsAdministrator(context))
                return;
            string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
            var knownUser = JsonConvert.DeserializeObject<KnownUser>(body);
            // An Id with no stored match leaves success false and deletes nothing; a body without
            // an Id gives 0, which is one such case.
            var dbUser = Database.QueryKnownUsers(u => u.Id == knownUser.Id).FirstOrDefault();
            bool success = false;
            if (dbUser != null)
            {
                Database.Delete(dbUser);
                success = true;
            }
            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(JsonConvert.SerializeObject(success));
        }
    }
}
