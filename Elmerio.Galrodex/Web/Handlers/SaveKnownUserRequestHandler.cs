/*
 * Creates or updates one known user from a JSON body posted by an administrator. The reply is a
 * JSON object holding the stored Id, or Id 0 when Name or Surname is blank. An Id of 0, or one
 * with no stored match, leads to a new record with a Created time; otherwise the stored record is
 * loaded and updated. Only the listed profile fields and Modified are copied onto the record.
 */
using Elmerio.Galrodex.Model;
using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class SaveKnownUserRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public SaveKnownUserRequestHandler()
            : base("/api/knownusers/save")
        {

        }

        public override void HandlePostRequest(HttpListenerContext context)
        {
            if (!IsAdministrator(context))
                return;
            string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
            var knownUser = JsonConvert.DeserializeObject<KnownUser>(body);
            bool isNew = false;
            object response = null;
            if (!string.IsNullOrWhiteSpace(knownUser.Name) && !string.IsNullOrWhiteSpace(knownUser.Surname))
            {
                KnownUser dbUser = null;
                // Example: a body with Id 42 that matches nothing is not an error; it falls
                // through to the insert path as a new user.
                if (knownUser.Id != 0)
                    dbUser = Database.QueryKnownUsers(u => u.Id == knownUser.Id)
                                      .FirstOrDefault();

                if (dbUser == null)
                {
                    dbUser = new KnownUser { Created = DateTime.Now };
                    isNew = true;
                }

                // Fields outside this list, such as PasswordHash and IsTemporary, keep their
                // stored values and are never set from the request.
                dbUser.CanReceiveEMail = knownUser.CanReceiveEMail;
                dbUser.CanReceiveSms = knownUser.CanReceiveSms;
                dbUser.EMailAddress = knownUser.EMailAddress;
                dbUser.Initials = knownUser.Initials;
                dbUser.IsAllowedToSendEMail = knownUser.IsAllowedToSendEMail;
                dbUser.IsAllowedToSendSms = knownUser.IsAllowedToSendSms;
                dbUser.MobileNumber = knownUser.MobileNumber;
                dbUser.Modified = DateTime.Now;
                dbUser.Name = knownUser.Name;
                dbUser.Surname = knownUser.Surname;

                if (isNew)
                    Database.Insert(dbUser);
                else
                    Database.Update(dbUser);

                // Id is read only after Insert or Update has run.
                response = new
                {
                    Id = dbUser.Id
                };
            }
            else
            {
                response = new
                {
                    Id = 0
                };
            }

            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(JsonConvert.SerializeObject(
                    response));
        }
    }
}
