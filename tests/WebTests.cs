/*
 * Runs the web API end to end against a seeded database and checks its answers over HTTP. Each
 * test calls Started, which builds a GalrodexRun with Prepare as its seed step and starts it
 * inside a using block. Requests go through the Get, GetText, GetCsv and Post helpers, which block
 * on the async client calls. The ids in the assertions depend on Prepare inserting its rows into a
 * fresh database in a fixed order.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Model.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elmerio.Galrodex.Tests
{
    public class WebTests
    {
        /// <summary>
        /// Seeds two users, two mails and two SMS messages, and gives each mail and SMS a single
        /// attempt. Alice can be found both by initials AB and by mobile number. Lou has the MD5
        /// hash of "secret" and a locked web role. The attempts flagged Ignore belong to the rows
        /// the tests later expect under the undelivered filter.
        /// </summary>
        static void Prepare(GalrodexDatabase database, ConfigurationEntry configuration)
        {
            var alice = new KnownUser { Initials = "AB", EMailAddress = "ab@example.com", MobileNumber = "+31600000001", Name = "Alice", Surname = "Brown" };
            var locked = new KnownUser { EMailAddress = "locked@example.com", Name = "Lou", Surname = "Locked", PasswordHash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("secret")) };
            database.Insert(alice);
            database.Insert(locked);
            // This role is what sets Lou apart in the login test, which expects the lock message
            // even with the right password.
            database.Insert(new KnownUserWebRole { Id = 1, KnownUserId = locked.Id, WebRoleName = "locked" });

            var delivered = new IncomingEMail { SenderAddress = "ab@example.com", RecipientAddress = "+31600000009@galrodex.local", Subject = "Delivered one", Body = "First body", DateReceived = DateTime.Now };
            var waiting = new IncomingEMail { SenderAddress = "ab@example.com", RecipientAddress = "+31600000009@galrodex.local", Subject = "Waiting one", Body = "Second body", DateReceived = DateTime.Now };
            database.Insert(delivered);
            database.Insert(waiting);
            database.Insert(new DeliveryAttempt { IncomingEMailId = delivered.Id, Date = DateTime.Now, Status = "Delivered" });
            // A FailedPermanently attempt with Ignore set; the status test counts this mail as
            // undelivered.
            database.Insert(new DeliveryAttempt { IncomingEMailId = waiting.Id, Date = DateTime.Now, Status = "FailedPermanently", Ignore = true });

            var sms = new IncomingSms { MobileNumber = "+31600000001", RecipientInitials = "AB", Text = " hi there", DateReceived = DateTime.Now };
            database.Insert(sms);
            // A plain permanent failure with an error text, which gives the single FailedSms in
            // the status test.
            database.Insert(new DeliveryAttempt { IncomingSmsId = sms.Id, Date = DateTime.Now, Status = "FailedPermanently", Error = "no recipient" });
            var retried = new IncomingSms { MobileNumber = "+31600000001", RecipientInitials = "AB", Text = " try again", DateReceived = DateTime.Now };
            database.Insert(retried);
            database.Insert(new DeliveryAttempt { IncomingSmsId = retried.Id, Date = DateTime.Now, Status = "FailedPermanently", Ignore = true });
        }

        static GalrodexRun Started()
        {
            var galrodex = new GalrodexRun(Prepare);
            galrodex.Start();
            return galrodex;
        }

        static HttpResponseMessage Get(string path, HttpClient web = null)
        {
            // Uses the given client, or a fresh default one when none is passed.
            return (web ?? GalrodexRun.Web()).GetAsync(path).Result;
        }

        static string GetText(string path)
        {
            var response = Get(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Downloads a CSV export and answers its lines.
        /// </summary>
        static string[] GetCsv(string path)
        {
            var response = Get(path);
            Assert.Equal("text/csv", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            // Trim drops the final line break, so no empty element follows. The exports carry no
            // header row, so each element is one record, in the same order as the JSON list.
            return response.Content.ReadAsStringAsync().Result.Trim().Split('\n');
        }

        static string Post(string path, object json)
        {
            var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(json));
            // Answers only the body text, so callers see the JSON or the plain true/false the
            // endpoint wrote, never the status code.
            return GalrodexRun.Web().PostAsync(path, content).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void LoginNeedsAKnownUserWithItsPasswordAndNoLock()
        {
            using (Started())
            {
                // A wrong password for the default user gets 401. A locked user with the right
                // password gets an explanatory text instead.
                Assert.Equal(HttpStatusCode.Unauthorized, Get("/api/status", GalrodexRun.Web(password: "wrong")).StatusCode);
                var locked = Get("/api/status", GalrodexRun.Web("locked@example.com", "secret")).Content.ReadAsStringAsync().Result;
                Assert.Equal("Your account has been locked, please contact the administrator", locked);
            }
        }

        [Fact]
        public void StatusCountsTheDeliveryStates()
        {
            using (Started())
            {
                var status = JObject.Parse(GetText("/api/status"));

                // Each count is 1: the ignored attempts leave the waiting mail and the retried SMS
                // undelivered, and the other SMS counts as failed.
                Assert.Equal(1, (int)status["DeliveredEMails"]);
                Assert.Equal(1, (int)status["UndeliveredEMails"]);
                Assert.Equal(1, (int)status["FailedSms"]);
                Assert.Equal(1, (int)status["UndeliveredSms"]);
            }
        }

        [Fact]
        public void EMailListFiltersByStatusAndExportsCsv()
        {
            using (Started())
            {
                var all = JArray.Parse(GetText("/api/email2sms"));
                // The mail inserted later is listed first.
                Assert.Equal(new[] { "Waiting one", "Delivered one" }, all.Select(m => (string)m["Subject"]));

                var delivered = JArray.Parse(GetText("/api/email2sms?status=Delivered&count=10&page=0"));
                Assert.Equal("Delivered", (string)delivered.Single()["DeliveryStatus"]);
                Assert.Equal("Waiting one", (string)JArray.Parse(GetText("/api/email2sms?status=undelivered")).Single()["Subject"]);

                var lines = GetCsv("/api/email2sms?format=csv");
                // Two lines for two mails, so lines[1] is the second record, Delivered one,
                // matching the JSON order.
                Assert.Equal(2, lines.Length);
                Assert.Contains(";Delivered one;Delivered", lines[1]);
            }
        }

        [Fact]
        public void EMailDetailsAndBody()
        {
            using (Started())
            {
                // Id 1 is the first mail Prepare inserted.
                var details = JObject.Parse(GetText("/api/email2sms/details?id=1"));
                Assert.Equal("Delivered one", (string)details["Mail"][0]["Subject"]);
                Assert.Equal("Delivered", (string)details["ValidationAttempts"][0]["Status"]);

                Assert.Equal("First body", (string)JObject.Parse(GetText("/api/email2sms/body?id=1"))["Body"]);
                // An unknown id is expected to end in 500, not 404.
                Assert.Equal(HttpStatusCode.InternalServerError, Get("/api/email2sms/body?id=99").StatusCode);
            }
        }

        [Fact]
        public void SmsListAsJsonAndCsv()
        {
            using (Started())
            {
                var list = JArray.Parse(GetText("/api/sms2email"));
                Assert.Equal(2, list.Count);
                // The SMS rows hold only a number and initials, so this address and name must come
                // from Alice's row.
                Assert.Equal("ab@example.com", (string)list[1]["RecipientEMailAddress"]);
                Assert.Equal("Alice", (string)list[1]["SenderName"]);
                Assert.Equal(" try again", (string)JArray.Parse(GetText("/api/sms2email?status=undelivered")).Single()["Text"]);

                var lines = GetCsv("/api/sms2email?format=csv");
                Assert.Equal(2, lines.Length);
                // Id 1 is the first SMS, and the leading space of its text survives into the
                // export.
                Assert.StartsWith("1;+31600000001; hi there;", lines[1]);
                Assert.EndsWith(";FailedPermanently", lines[1]);
            }
        }

        [Fact]
        public void KnownUsersAsJsonAndCsv()
        {
            using (Started())
            {
                var users = JArray.Parse(GetText("/api/knownusers"));
                Assert.Equal(new[] { "Administrator", "Alice", "Lou" }, users.Select(u => (string)u["Name"]));

                var lines = GetCsv("/api/knownusers?format=csv");
                Assert.Equal(3, lines.Length);
                // Alice has id 2 because the administrator row already holds id 1.
                Assert.StartsWith("2;AB;ab@example.com;+31600000001;Alice;Brown;", lines[1]);
            }
        }

        [Fact]
        public void SaveAndDeleteKnownUsers()
        {
            using (var galrodex = Started())
            {
                var id = (int)JObject.Parse(Post("/api/knownusers/save", new { Name = "Dirk", Surname = "Evers", Initials = "DE", EMailAddress = "de@example.com" }))["Id"];
                // Three users exist before this save, so a new row gets an id above 3.
                Assert.True(id > 3);
                // Saving by Id replaces the whole record: the omitted EMailAddress reads back as
                // null below.
                Assert.Equal(id, (int)JObject.Parse(Post("/api/knownusers/save", new { Id = id, Name = "Dirk", Surname = "Everts" }))["Id"]);
                // A blank name is refused with Id 0, and nothing is stored.
                Assert.Equal(0, (int)JObject.Parse(Post("/api/knownusers/save", new { Name = " ", Surname = "Nameless" }))["Id"]);
                using (var database = galrodex.OpenDatabase())
                {
                    // Clara has a password but no web role, so she can log in, yet the loop below
                    // expects each change she tries to be refused.
                    database.Insert(new KnownUser { EMailAddress = "clerk@example.com", Name = "Clara", Surname = "Clerk", PasswordHash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("secret")) });
                    var saved = database.QueryKnownUsers(u => u.Id == id).Single();
                    Assert.Equal("Everts", saved.Surname);
                    Assert.Null(saved.EMailAddress);
                    Assert.Empty(database.QueryKnownUsers(u => u.Surname == "Nameless"));
                }

                // Only an administrator changes the known users.
                foreach (var path in new[] { "save", "delete", "replaceall" })
                {
                    var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { Id = id }));
                    Assert.Equal(HttpStatusCode.Forbidden, GalrodexRun.Web("clerk@example.com", "secret").PostAsync("/api/knownusers/" + path, content).Result.StatusCode);
                }
                Assert.Equal("true", Post("/api/knownusers/delete", new { Id = id }));
                // Deleting an id that is already gone answers false.
                Assert.Equal("false", Post("/api/knownusers/delete", new { Id = id }));
                using (var database = galrodex.OpenDatabase())
                    Assert.Empty(database.QueryKnownUsers(u => u.Id == id));
            }
        }

        [Fact]
        public void ReplaceAllKnownUsers()
        {
            using (var galrodex = Started())
            {
                // One entry with an empty name makes the whole batch fail, so the three users
                // already there remain.
                Assert.Equal("false", Post("/api/knownusers/replaceall", new[] { new { Name = "Fay" }, new { Name = "" } }));
                using (var database = galrodex.OpenDatabase())
                    Assert.Equal(3, database.QueryKnownUsers(u => true).Count());

                // A valid batch replaces every user, the administrator included, and leaves only
                // Fay.
                Assert.Equal("true", Post("/api/knownusers/replaceall", new[] { new { Name = "Fay", Surname = "Gold", EMailAddress = "fg@example.com" } }));
                using (var database = galrodex.OpenDatabase())
                    Assert.Equal("fg@example.com", database.QueryKnownUsers(u => true).Single().EMailAddress);
            }
        }

        [Fact]
        public void StaticFilesFromTheWwwFolder()
        {
            using (Started())
            {
                Assert.Contains("<title>Galrodex</title>", GetText("/"));
                // A path with no matching file gives 404.
                Assert.Equal(HttpStatusCode.NotFound, Get("/missing.html").StatusCode);
            }
        }
    }
}
