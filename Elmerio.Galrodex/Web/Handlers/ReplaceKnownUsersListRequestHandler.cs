/*
 * Replaces the whole known-user table with a JSON array posted by an administrator. The reply is
 * the JSON literal true on success, and false when anything in the try block throws. Validation
 * runs before the transaction starts. The delete of all old rows and the insert of the new ones
 * then share one transaction, which is committed or rolled back as a whole.
 */
using Elmerio.Galrodex.Model;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class ReplaceKnownUsersListRequestHandler : DatabaseHttpRequestHandlerBase
    {
        public ReplaceKnownUsersListRequestHandler()
            : base("/api/knownusers/replaceall")
        {

        }

        public override void HandlePostRequest(HttpListenerContext context)
        {
            if (!IsAdministrator(context))
                return;
            bool success = false;
            try
            {
                // Check if it's a valid file
                string json = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                var list = JsonConvert.DeserializeObject<List<KnownUser>>(json);

                // An entry is rejected only when all five fields are blank, so one with just a
                // MobileNumber passes. A single rejected entry fails the whole request before
                // anything is deleted.
                if (list.Any(u =>
                    string.IsNullOrWhiteSpace(u.EMailAddress) &&
                    string.IsNullOrWhiteSpace(u.Initials) &&
                    string.IsNullOrWhiteSpace(u.Name) &&
                    string.IsNullOrWhiteSpace(u.Surname) &&
                    string.IsNullOrWhiteSpace(u.MobileNumber)))
                    throw new Exception("Invalid data in the list");

                // One transaction, so a failing insert leaves the old list in place.
                Database.BeginTransaction();
                var oldList = Database.QueryKnownUsers(u => true).ToList();
                oldList.ForEach(u => Database.Delete(u));
                list.ForEach(u =>
                {
                    // Each imported user's Created is set to the current time, replacing any
                    // posted value.
                    u.Created = DateTime.Now;
                    Database.Insert(u);
                }
                    );
                Database.Commit();
                success = true;
            }
            catch (Exception)
            {
                Database.Rollback();
            }

            using (var writer = new System.IO.StreamWriter(context.Response.OutputStream))
                writer.Write(JsonConvert.SerializeObject(success));
        }

    }
}
