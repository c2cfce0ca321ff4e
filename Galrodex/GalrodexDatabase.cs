using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Model.Configuration;
using Elmerio.Galrodex.Model.Views;
using NLog;
using SQLite;

namespace Elmerio.Galrodex
{
    public class GalrodexDatabase : SQLiteConnection, IDatabase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public bool IsInitialized { get; set; }

        public GalrodexDatabase(String databasePath)
            : base(databasePath, true)
        {
            if (logger.IsTraceEnabled)
            {
                logger.Trace("Initializing database: '{0}'", databasePath);
            }
            InitializeDatabase();
        }

        #region Initialization and public methods

        /*
         * Initialize database
         */

        private void InitializeDatabase()
        {
            if (logger.IsTraceEnabled)
            {
                logger.Trace("Creating tables");
            }
            CreateTable<KnownUser>();
            CreateTable<KnownUserWebRole>();
            CreateTable<IncomingSms>();
            CreateTable<IncomingEMail>();
            CreateTable<DeliveryStatus>();
            CreateTable<DeliveryAttempt>();
            CreateTable<ConfigurationEntry>();
            CreateTable<SignalStrengthEntry>();

            if (logger.IsTraceEnabled)
            {
                logger.Trace("Creating views");
            }
           
            CreateActiveIncomingEMailView();
            CreateActiveIncomingSmsView();
            CreateDeliveryStatusView();
            CreateIncomingEMailWithSenderAndRecipientView();
            CreateIncomingSmsWithSenderAndRecipientView();

            if (logger.IsTraceEnabled)
            {
                logger.Trace("Creating default user if requried");
            }
            //Is there any user information yet
            if (ExecuteScalar<int>("SELECT COUNT(Id) FROM KnownUser") == 0)
            {
                //Insert administrator user
                KnownUser user = new KnownUser()
                {
                    EMailAddress = "admin@galrodex.local",
                    Name = "Administrator",
                    Surname = "Galrodex",
                    Created = DateTime.Now,
                    PasswordHash = GeneratePasswordHash("Galrodex")
                };
                //Create user and save the id
                user.Id = Insert(user);

                KnownUserWebRole webRole = new KnownUserWebRole()
                {
                    KnownUserId = user.Id,
                    WebRoleName = "Administrator"
                };
                this.Insert(webRole);
            }

            if (logger.IsTraceEnabled)
            {
                logger.Trace("Creating delivery status records");
            }
            //Is there a list of the delivery statusses yet?
            if (ExecuteScalar<int>("SELECT COUNT(Name) FROM DeliveryStatus") == 0)
            {
                //Insert all possible delivery statusses
                foreach (var s in Enum.GetNames(typeof(DeliveryStatusValue)))
                {
                    this.Insert(new DeliveryStatus()
                    {
                        Name = s
                    });
                }
            }

            IsInitialized = true;
            if (logger.IsTraceEnabled)
            {
                logger.Trace("Database initialized");
            }
        }

        /**
         * Database querying methods
         */

        /// <summary>
        /// Query the datbase for a known user
        /// </summary>
        /// <param name="predicate">A select clause to match known users.</param>
        /// <returns>A list of known users matching the specified predicate</returns>
        public IEnumerable<KnownUser> QueryKnownUsers(Func<KnownUser, bool> predicate)
        {
            var users = Table<KnownUser>()
                .Where(predicate);

            return users;
        }

        /// <summary>
        /// Query the datbase for a known web roles
        /// </summary>
        /// <param name="predicate">A select clause to match web roles.</param>
        /// <returns>A list of web roles matching the specified predicate</returns>
        public IEnumerable<KnownUserWebRole> QueryUserWebRoles(Func<KnownUserWebRole, bool> predicate)
        {
            var roles = Table<KnownUserWebRole>()
                .Where(predicate);
            return roles;
        }

        /// <summary>
        /// Query the database for sms' matching the given predicate
        /// </summary>
        /// <param name="predicate">A select clause to match sms'.</param>
        /// <returns>A list of sms' matching the specified predicate</returns>
        public IEnumerable<IncomingSms> QueryIncomingSms(Func<IncomingSms, bool> predicate)
        {
            var messages = Query<IncomingSms>("SELECT * FROM ActiveIncomingSmsView")
                .Where(predicate);

            return messages;
        }

        /// <summary>
        /// Query the database for email messages matching the given predicate
        /// </summary>
        /// <param name="predicate">A select clause to match email messages.</param>
        /// <returns>A list of email messages matching the specified predicate</returns>
        public IEnumerable<IncomingEMail> QueryIncomingEMail(Func<IncomingEMail, bool> predicate)
        {
            var eMails =
                Query<IncomingEMail>("SELECT * FROM ActiveIncomingEMailView")
                    .Where(predicate);

            return eMails;
        }

        /// <summary>
        /// Query the database for delivery status records matching the given predicate
        /// </summary>
        /// <param name="predicate">A select clause to match delivery status messages.</param>
        /// <returns>A list of delivery status records matching the specified predicate</returns>
        public IEnumerable<DeliveryStatus> QueryDeliveryStatus(Func<DeliveryStatus, bool> predicate)
        {
            var deliveryStatus = Table<DeliveryStatus>().Where(predicate);
            return deliveryStatus;
        }

        /// <summary>
        /// Query the database for delivery attempts matching the given predicate
        /// </summary>
        /// <param name="predicate">A select clause to match delivery attempts.</param>
        /// <returns>A list of delivery attempts matching the specified predicate</returns>
        public IEnumerable<DeliveryAttempt> QueryDeliveryAttempt(Func<DeliveryAttempt, bool> predicate)
        {
            var attempts = Table<DeliveryAttempt>()
                .Where(predicate);
            return attempts;
        }

        /// <summary>
        /// Query the database for knownuser roles matching the given predicate
        /// </summary>
        /// <param name="predicate">A select clause to match known user roles</param>
        /// <returns>A list of KnownUserRoles matching the given predicate</returns>
        public IEnumerable<KnownUserWebRole> QueryKnownUserWebRoles(Func<KnownUserWebRole, bool> predicate)
        {
            var roles = Table<KnownUserWebRole>()
                .Where(predicate);
            return roles;
        }

        /// <summary>
        /// Query the database for SMS messages containing the given delivery status
        /// </summary>
        /// <param name="status">The delivery status to select by</param>
        /// <param name="predicate">A select clause to match sms messages.</param>
        /// <returns>SMS messages containing the given delivery status and matching the given predicate</returns>
        public IEnumerable<IncomingSms> QueryIncomingSmsWithStatus(DeliveryStatusValue status, Func<IncomingSms, bool> predicate = null)
        {
            var messages = Query<IncomingSms>("SELECT * FROM ActiveIncomingSmsView WHERE Id IN (SELECT IncomingSmsId FROM DeliveryAttempt WHERE (Ignore IS NULL OR Ignore < 1) AND Status = ?)", status.ToString());
            if (predicate != null)
            {
                return messages.Where(predicate);
            }
            return messages;
        }

        /// <summary>
        /// Query the database for email messages containing the given delivery status
        /// </summary>
        /// <param name="status">The delivery status to select by</param>
        /// <param name="predicate">A select clause to match email messages.</param>
        /// <returns>Email messages containing the given delivery status and matching the given predicate</returns>
        public IEnumerable<IncomingEMail> QueryIncomingEMailWithStatus(DeliveryStatusValue status, Func<IncomingEMail, bool> predicate = null)
        {
            var eMails = Query<IncomingEMail>("SELECT * FROM ActiveIncomingEMailView WHERE Id IN (Select IncomingEmailId FROM DeliveryAttempt WHERE (Ignore IS NULL OR Ignore < 1) AND Status = ?)", status.ToString());
            if (predicate != null)
            {
                return eMails.Where(predicate);
            }
            return eMails;
        }

        /// <summary>
        /// Query the database for sms messages without the given delivery status
        /// </summary>
        /// <param name="statusValues">The delivery statusses to select by</param>
        /// <returns>Sms messages without the given delivery statuses</returns>
        public IEnumerable<IncomingSms> QueryIncomingSmsWithoutStatus(params DeliveryStatusValue[] statusValues)
        {
            StringBuilder statusOr = new StringBuilder();
            for (int i = 0; i < statusValues.Length; i++)
			{
                statusOr.Append("Status = ? ");
                if ((i + 1) < statusValues.Length)
                    statusOr.Append("OR ");
			}

            var sql =
                string.Format(@"SELECT *
                             FROM ActiveIncomingSmsView
                             WHERE Id NOT IN (SELECT IncomingSmsId
                                          FROM DeliveryAttempt
                                          WHERE (Ignore IS NULL OR Ignore < 1) AND ({0}))", statusOr);

            IEnumerable<IncomingSms> sms = Query<IncomingSms>(
                    sql, statusValues.Select(s => s.ToString()).ToArray());
            return sms;
        }

        /// <summary>
        /// Query the database for email messages without the given delivery status
        /// </summary>
        /// <param name="statusValues">The delivery statusses to select by</param>
        /// <returns>Email messages without the given delivery statuses</returns>
        public IEnumerable<IncomingEMail> QueryIncomingEMailWithoutStatus(params DeliveryStatusValue[] statusValues)
        {
            StringBuilder statusOr = new StringBuilder();
            for (int i = 0; i < statusValues.Length; i++)
            {
                statusOr.Append("Status = ? ");
                if ((i + 1) < statusValues.Length)
                    statusOr.Append("OR ");
            }

            var sql =
                string.Format(@"SELECT * 
                             FROM ActiveIncomingEMailView 
                             WHERE Id NOT IN (SELECT IncomingEMailId 
                                          FROM DeliveryAttempt 
                                          WHERE (Ignore IS NULL OR Ignore < 1) AND ({0}))", statusOr);
            
            IEnumerable<IncomingEMail> mails = Query<IncomingEMail>(
                sql, statusValues.Select(s => s.ToString()).ToArray());
            return mails;
        }

        /// <summary>
        /// Query the database for delivery attempts relating to the given email message
        /// </summary>
        /// <param name="eMail">The email message to check delivery attempts for</param>
        /// <param name="predicate">A select clause to match certain delivery attempts</param>
        /// <returns>A list of delivery attempts relating to the given email message</returns>
        public IEnumerable<DeliveryAttempt> QueryDeliveryAttemptsForIncomingEMail(IncomingEMail eMail, Func<DeliveryAttempt, bool> predicate = null)
        {
            var attemptsList = QueryDeliveryAttempt(d => d.IncomingEMailId == eMail.Id);
            if (predicate != null)
            {
                return attemptsList.Where(predicate);
            }
            return attemptsList;
        }

        /// <summary>
        /// Query the database for delivery attempts relating to the given sms messages
        /// </summary>
        /// <param name="sms">The sms messages to check delivery attempts for</param>
        /// <param name="predicate">A select clause to match certain delivery attempts</param>
        /// <returns>A list of delivery attempts relating to the given sms message</returns>
        public IEnumerable<DeliveryAttempt> QueryDeliveryAttemptsForIncomingSms(IncomingSms sms, Func<DeliveryAttempt, bool> predicate = null)
        {
            var attemptsList = QueryDeliveryAttempt(d => d.IncomingSmsId == sms.Id);
            if (predicate != null)
            {
                return attemptsList.Where(predicate);
            }
            return attemptsList;
        }

        /// <summary>
        /// Queries the database for known web roles from a given known user
        /// </summary>
        /// <param name="user">The known user to check roles for</param>
        /// <param name="predicate">A select clause to match certain known user web roles</param>
        /// <returns>A list of known user web roles that satisfies the given predicate</returns>
        public IEnumerable<KnownUserWebRole> QueryKnownUserWebRolesForUser(KnownUser user, Func<KnownUserWebRole, bool> predicate = null)
        { 
            //Get all roles
            var rolesList = QueryKnownUserWebRoles(r => r.KnownUserId == user.Id);
            if (predicate != null)
            {
                return rolesList.Where(predicate);
            }
            return rolesList;
        }

        /// <summary>
        /// Queries the database for the last KnownUser that send mail to the given mobile address.
        /// </summary>
        /// <param name="mobileAddress">The mobile address to query by</param>
        /// <returns>The KnownUser that send mail to the given mobile address last.</returns>
        public KnownUser FindLastKnownUserWhoSentMailToMobile(string mobileAddress)
        {
            var result = Query<KnownUser>(@"SELECT KnownUser.* FROM 
                                              KnownUser WHERE EMailAddress IN (
                                              SELECT ActiveIncomingEMailView.SenderAddress
                                              FROM ActiveIncomingEMailView 
                                              INNER JOIN DeliveryAttempt ON ActiveIncomingEMailView.Id = DeliveryAttempt.IncomingEMailId 
                                              WHERE ActiveIncomingEMailView.RecipientAddress = ?
                                              AND DeliveryAttempt.Status = 'Delivered'
                                              ORDER BY DeliveryAttempt.Date DESC
                                              LIMIT 1)", mobileAddress).FirstOrDefault();
            return result;
        }

        /// <summary>
        /// Queries the database for all locally stored configuration options
        /// </summary>
        /// <returns>All locally stored configuration options</returns>
        public ConfigurationEntry QueryConfiguration()
        {
            var configuration = Query<ConfigurationEntry>(@"SELECT * FROM ConfigurationEntry LIMIT 1")
                .FirstOrDefault();
            return configuration;
        }

        /// <summary>
        /// Retrieves whether a user has the specified role
        /// </summary>
        /// <param name="user">The user to check</param>
        /// <param name="role">The role to check for</param>
        /// <returns>True if the given user has the given role, false otherwise.</returns>
        public bool UserHasWebRole(KnownUser user, string role)
        {
            return QueryKnownUserWebRolesForUser(user, r => r.WebRoleName == role).Count() > 0;
        }

        /**
         * Database general methods
         */

        /// <summary>
        /// Count the amount of records of the given type in the database
        /// </summary>
        /// <typeparam name="T">The type to count</typeparam>
        /// <param name="whereCondition">Only records matching this condition should be counted</param>
        /// <returns>The amount of records</returns>
        public int CountRecords<T>(string whereCondition = "")
        {
            return base.ExecuteScalar<int>(String.Format("SELECT COUNT(Id) FROM {0} {1}", typeof(T).Name, whereCondition));
        }

        /// <summary>
        /// Retrieve the ID of the last record in the table of the given type
        /// </summary>
        /// <typeparam name="T">The type to get the record id for</typeparam>
        /// <returns>The ID of the last record</returns>
        public int GetLastId<T>()
        {
            return ExecuteScalar<int>(String.Format("SELECT MAX(Id) FROM {0}", typeof(T).Name));
        }

        /// <summary>
        /// Insert the instance in the database
        /// </summary>
        /// <typeparam name="T">The type to add to the database</typeparam>
        /// <param name="instance">The instance to add</param>
        /// <returns>The amount of modified records</returns>
        public int Insert<T>(T instance)
        {
            return base.Insert(instance);
        }

        /// <summary>
        /// Insert multiple instances in the database
        /// </summary>
        /// <typeparam name="T">The type to add to the database</typeparam>
        /// <param name="instances">The instances to add</param>
        /// <returns>The amount of modified records</returns>
        public int InsertAll<T>(IEnumerable<T> instances)
        {
            return base.InsertAll(instances);
        }

        /// <summary>
        /// Delete the instance in the database
        /// </summary>
        /// <typeparam name="T">The type to delete from the database</typeparam>
        /// <param name="instance">The instance to delete</param>
        /// <returns>The amount of modified records</returns>
        public int Delete<T>(T instance)
        {
            return base.Delete(instance);
        }

        /// <summary>
        /// Update the instance in the database
        /// </summary>
        /// <typeparam name="T">The type to add to the database</typeparam>
        /// <param name="instance">The instance to update</param>
        /// <returns>The amount of modified records</returns>
        public int Update<T>(T instance)
        {
            return base.Update(instance);
        }

        /// <summary>
        /// Update multiple instances in the database
        /// </summary>
        /// <typeparam name="T">The type to add to the database</typeparam>
        /// <param name="instances">The instances to update</param>
        /// <returns>The amount of modified records</returns>
        public int UpdateAll<T>(IEnumerable<T> instances)
        {
            return base.UpdateAll(instances);
        }

        /// <summary>
        /// Create a copy of the database file to the specified filename
        /// </summary>
        /// <param name="filename">The path where the backup file should be created</param>
        public void Backup(string filename)
        {
            File.Copy(DatabasePath, filename, true);
        }

        #endregion

        #region Repository methods

        /*
         * Public methods
         */

        /// <summary>
        /// Hash a given password to MD5
        /// </summary>
        /// <param name="password">The password to hash</param>
        /// <returns>An MD5 hash from the given password</returns>
        private byte[] GeneratePasswordHash(string password)
        {
            MD5 md5 = MD5.Create();
            Byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(password));
            return hash;
        }

        public int CountIncomingEMailWithSenderAndRecipient(string status = "", DateTime? startDate = null, DateTime? endDate = null)
        {
            return GetIncomingEMailsWithSenderAndRecipient(status, startDate, endDate, 0, -1).Count();
        }

        public IEnumerable<IncomingEMailWithSenderAndRecipientView> GetIncomingEMailsWithSenderAndRecipient(string status = "", DateTime? startDate = null, DateTime? endDate = null, int offset = 0, int count = -1)
        {
            if (!startDate.HasValue)
                startDate = DateTime.MinValue;
            if (!endDate.HasValue)
                endDate = DateTime.MaxValue;

            if (!String.IsNullOrWhiteSpace(status))
            {
                if (status.ToLower() == "undelivered")
                {
                    return Query<IncomingEMailWithSenderAndRecipientView>(@"SELECT * 
                                                                    FROM IncomingEMailWithSenderAndRecipientView 
                                                                    WHERE DateReceived >= ? AND DateReceived <= ? 
                                                                    AND Id NOT IN (SELECT IncomingEMailId
                                                                                    FROM DeliveryAttempt
                                                                                    WHERE (Ignore IS NULL OR Ignore < 1) 
                                                                                    AND (Status = 'Delivered'
                                                                                    OR Status = 'FailedPermanently'
                                                                                    OR Status = 'HandledByPreprocessor'))
                                                                    ORDER By Id DESC
                                                                    LIMIT ?,?", startDate, endDate, offset, count);
                }
                else
                {
                    return Query<IncomingEMailWithSenderAndRecipientView>(@"SELECT * 
                                                                    FROM IncomingEMailWithSenderAndRecipientView 
                                                                    WHERE DateReceived >= ? AND DateReceived <= ? 
                                                                    AND Id IN (SELECT IncomingEMailId
                                                                                    FROM DeliveryAttempt
                                                                                    WHERE (Ignore IS NULL OR Ignore < 1) AND Status = ?)
                                                                    ORDER By Id DESC
                                                                    LIMIT ?,?", startDate, endDate, status, offset, count);
                }
            }
            else
            {
                return Query<IncomingEMailWithSenderAndRecipientView>(@"SELECT * 
                                                                    FROM IncomingEMailWithSenderAndRecipientView 
                                                                    WHERE DateReceived >= ? AND DateReceived <= ? 
                                                                    ORDER By Id DESC
                                                                    LIMIT ?,?", startDate, endDate, offset, count);
            }
        }

        public int CountIncomingSmsWithSenderAndRecipient(string status = "", DateTime? startDate = null, DateTime? endDate = null)
        {
            return GetIncomingSmsWithSenderAndRecipient(status, startDate, endDate, 0, -1).Count();
        }

        public IEnumerable<IncomingSmsWithSenderAndRecipientView> GetIncomingSmsWithSenderAndRecipient(string status = "", DateTime? startDate = null, DateTime? endDate = null, int offset = 0, int count = -1)
        {
            if (!startDate.HasValue)
                startDate = DateTime.MinValue;
            if (!endDate.HasValue)
                endDate = DateTime.MaxValue;

            if (!String.IsNullOrWhiteSpace(status))
            {
                if (status.ToLower() == "undelivered")
                {
                    return Query<IncomingSmsWithSenderAndRecipientView>(@"SELECT * 
                                                                    FROM IncomingSmsWithSenderAndRecipientView 
                                                                    WHERE DateReceived >= ? AND DateReceived <= ? 
                                                                    AND Id NOT IN (SELECT IncomingSmsId
                                                                                    FROM DeliveryAttempt
                                                                                    WHERE (Ignore IS NULL OR Ignore < 1) 
                                                                                    AND (Status = 'Delivered'
                                                                                    OR Status = 'FailedPermanently'
                                                                                    OR Status = 'HandledByPreprocessor'))
                                                                    ORDER By Id DESC
                                                                    LIMIT ?,?", startDate, endDate, offset, count);
                }
                else
                {
                    return Query<IncomingSmsWithSenderAndRecipientView>(@"SELECT * 
                                                                    FROM IncomingSmsWithSenderAndRecipientView 
                                                                    WHERE DateReceived >= ? AND DateReceived <= ? 
                                                                    AND Id IN (SELECT IncomingSmsId
                                                                                    FROM DeliveryAttempt
                                                                                    WHERE (Ignore IS NULL OR Ignore < 1) AND Status = ?)
                                                                    ORDER By Id DESC
                                                                    LIMIT ?,?", startDate, endDate, status, offset, count);
                }
            }
            else
            {
                return Query<IncomingSmsWithSenderAndRecipientView>(@"SELECT * 
                                                                    FROM IncomingSmsWithSenderAndRecipientView 
                                                                    WHERE DateReceived >= ? AND DateReceived <= ? 
                                                                    ORDER By Id DESC
                                                                    LIMIT ?,?", startDate, endDate, offset, count);
            }
        }
      
        public IEnumerable<IncomingEMailWithSenderAndRecipientView> GetIncomingEMailWithSenderAndRecipient(int incomingEMailId)
        {
            return Query<IncomingEMailWithSenderAndRecipientView>(@"SELECT * FROM IncomingEMailWithSenderAndRecipientView WHERE Id = ? ", incomingEMailId);
        }

        public IEnumerable<IncomingSmsWithSenderAndRecipientView> GetIncomingSmsWithSenderAndRecipient(int incomingSmsId)
        {
            return Query<IncomingSmsWithSenderAndRecipientView>(@"SELECT * FROM IncomingSmsWithSenderAndRecipientView WHERE Id = ? ", incomingSmsId);
        }

        public IEnumerable<SignalStrengthEntry> GetSignalStrengthEntries(DateTime? startDate = null, DateTime? endDate = null, int offset = 0, int count = -1)
        {
            if (!startDate.HasValue)
                startDate = DateTime.MinValue;
            if (!endDate.HasValue)
                endDate = DateTime.MaxValue;

            return Query<SignalStrengthEntry>(@"SELECT *        
                                                FROM SignalStrengthEntry
                                                WHERE Date >= ? AND Date <= ?
                                                ORDER BY Date DESC 
                                                LIMIT ?,?", startDate, endDate, offset, count);
        }

        public DeliveryStatusView QueryDeliveryStatus()
        {
            return Query<DeliveryStatusView>("SELECT * FROM DeliveryStatusView").First();
        }

        /*
         * Private methods
         */

        #region Database creation methods

        private void CreateIncomingEMailWithSenderAndRecipientView()
        {
            Execute(@"CREATE VIEW IF NOT EXISTS IncomingEMailWithSenderAndRecipientView
                        AS
                        SELECT ActiveIncomingEMailView.Id, ActiveIncomingEMailView.ServerDomain, ActiveIncomingEMailView.ServerAddress, ActiveIncomingEMailView.DateReceived,
                               Sender.Id as SenderId, ActiveIncomingEMailView.SenderAddress as SenderEMailAddress, ActiveIncomingEMailView.Headers As Headers,
                               Sender.Name as SenderName, Sender.Surname as SenderSurname,
                               Recipient.Id As RecipientId, Recipient.Initials as RecipientInitials, ActiveIncomingEMailView.RecipientAddress As RecipientAddress,
                               Recipient.MobileNumber as RecipientMobileNumber, Recipient.EMailAddress as RecipientEMailAddress, Recipient.Name as RecipientName,
                               Recipient.Surname as RecipientSurname, ActiveIncomingEMailView.Subject,
							   DeliveryAttempt.Status As DeliveryStatus
                        FROM ActiveIncomingEMailView
                        LEFT JOIN KnownUser as Recipient
                        ON instr(ActiveIncomingEMailView.RecipientAddress, Recipient.MobileNumber) = 1 AND trim(RecipientMobileNumber) <> ''
                        LEFT JOIN KnownUser As Sender
                        ON ActiveIncomingEMailView.SenderAddress = Sender.EMailAddress
						LEFT JOIN DeliveryAttempt
						ON ActiveIncomingEMailView.Id = DeliveryAttempt.IncomingEMailId
						WHERE (SELECT (SELECT Count(Id) FROM DeliveryAttempt WHERE IncomingEMailId = ActiveIncomingEMailView.Id) = 0) 
						OR DeliveryAttempt.Id IN (SELECT MAX(Id) FROM DeliveryAttempt WHERE IncomingEMailId = ActiveIncomingEMailView.Id)");
        }

        private void CreateIncomingSmsWithSenderAndRecipientView()
        {
            Execute(@"CREATE VIEW IF NOT EXISTS IncomingSmsWithSenderAndRecipientView
                        AS
                        SELECT ActiveIncomingSmsView.Id, ActiveIncomingSmsView.MobileNumber as SenderMobileNumber,
                               ActiveIncomingSmsView.RecipientInitials, ActiveIncomingSmsView.Text, ActiveIncomingSmsView.DateReceived,
	                           ActiveIncomingSmsView.IsServerGenerated,
	                           Recipient.Id as RecipientId, Recipient.EmailAddress as RecipientEMailAddress, Recipient.Name as RecipientName,
	                           Recipient.Surname as RecipientSurname, Sender.Id as SenderId, Sender.EMailAddress as SenderEMailAddress,
	                           Sender.Name as SenderName, Sender.Surname as SenderSurname,
                               DeliveryAttempt.Status As DeliveryStatus
                        FROM ActiveIncomingSmsView
                        LEFT JOIN KnownUser As Recipient
                        ON lower(ActiveIncomingSmsView.RecipientInitials) = lower(Recipient.Initials)
                        LEFT JOIN KnownUser As Sender
                        ON ActiveIncomingSmsView.MobileNumber = Sender.MobileNumber
                        LEFT JOIN DeliveryAttempt
                        ON ActiveIncomingSmsView.Id = DeliveryAttempt.IncomingSmsId
						WHERE (SELECT (SELECT Count(Id) FROM DeliveryAttempt WHERE IncomingSmsId = ActiveIncomingSmsView.Id) = 0) 
						OR DeliveryAttempt.Id IN (SELECT MAX(Id) FROM DeliveryAttempt WHERE IncomingSmsId = ActiveIncomingSmsView.Id)");
        }

        private void CreateDeliveryStatusView()
        {
            // Made anew at each start, so an older database gets this definition too.
            Execute("DROP VIEW IF EXISTS DeliveryStatusView");
            Execute(@"CREATE VIEW IF NOT EXISTS DeliveryStatusView
                        AS
                        SELECT *
                        FROM
                        (
                         SELECT Count(Id) As UndeliveredSms
                         FROM
                         (
                          SELECT Id
                          FROM ActiveIncomingSmsView
                          WHERE Id NOT IN (SELECT IncomingSmsId
                                           FROM DeliveryAttempt
                                           WHERE (Ignore IS NULL OR Ignore < 1) AND (Status = 'Delivered' OR Status = 'FailedPermanently' OR Status = 'HandledByPreprocessor'))
                         )
                        )
                        CROSS JOIN
                        (
                         SELECT Count(Id) AS UndeliveredEMails
                         FROM
                         (
                          SELECT Id
                          FROM ActiveIncomingEMailView
                          WHERE Id NOT IN (SELECT IncomingEMailId
                                           FROM DeliveryAttempt
                                           WHERE (Ignore IS NULL OR Ignore < 1) AND (Status = 'Delivered' OR Status = 'FailedPermanently' OR Status = 'HandledByPreprocessor'))
                         )
                        )
                        CROSS JOIN
                        (
                         SELECT Count(Id) AS EMailsInProgress
                         FROM
                         (
                          SELECT Id FROM ActiveIncomingEMailView
                          WHERE Id IN (SELECT IncomingEMailId
                                       FROM DeliveryAttempt 
                                       WHERE (Ignore IS NULL OR Ignore < 1) AND Status = 'InProgress')
                         )
                        )
                        CROSS JOIN
                        (
                         SELECT Count(Id) AS SmsInProgress
                         FROM
                         (
                          SELECT Id FROM ActiveIncomingSmsView
                          WHERE Id IN (SELECT IncomingSmsId
                                       FROM DeliveryAttempt 
                                       WHERE (Ignore IS NULL OR Ignore < 1) AND Status = 'InProgress')
                         )
                        )
                        CROSS JOIN
                        (
                         SELECT Count(Id) AS DeliveredEMails
                         FROM
                         (
                          SELECT Id FROM ActiveIncomingEMailView
                          WHERE Id IN (SELECT IncomingEMailId
                                       FROM DeliveryAttempt 
                                       WHERE (Ignore IS NULL OR Ignore < 1) AND Status = 'Delivered')
                         )
                        )
                        CROSS JOIN
                        (
                         SELECT Count(Id) AS DeliveredSms
                         FROM
                         (
                          SELECT Id FROM ActiveIncomingSmsView
                          WHERE Id IN (SELECT IncomingSmsId
                                       FROM DeliveryAttempt 
                                       WHERE (Ignore IS NULL OR Ignore < 1) AND Status = 'Delivered')
                         )
                        )
                        CROSS JOIN
                        (
                         SELECT Count(Id) AS FailedEMails
                         FROM
                         (
                          SELECT Id FROM ActiveIncomingEMailView
                          WHERE Id IN (SELECT IncomingEMailId
                                       FROM DeliveryAttempt 
                                       WHERE (Ignore IS NULL OR Ignore < 1) AND Status = 'FailedPermanently')
                         )
                        )
                        CROSS JOIN
                        (
                         SELECT Count(Id) AS FailedSms
                         FROM
                         (
                          SELECT Id FROM ActiveIncomingSmsView
                          WHERE Id IN (SELECT IncomingSmsId
                                       FROM DeliveryAttempt 
                                       WHERE (Ignore IS NULL OR Ignore < 1) AND Status = 'FailedPermanently')
                         )
                        )");
        }

        private void CreateActiveIncomingEMailView()
        {
            Execute(@"CREATE VIEW IF NOT EXISTS ActiveIncomingEMailView
                      AS
                      SELECT * FROM IncomingEMail
                      WHERE (Archived IS NULL OR Archived < 1)");
        }

        private void CreateActiveIncomingSmsView()
        {
            Execute(@"CREATE VIEW IF NOT EXISTS ActiveIncomingSmsView
                      AS
                      SELECT * FROM IncomingSms
                      WHERE (Archived IS NULL OR Archived < 1)");
        }

        #endregion

        #endregion

        #region IDatabase implementation

        void IDatabase.BeginTransaction()
        {
            BeginTransaction();
        }

        void IDatabase.Commit()
        {
            Commit();
        }

        void IDatabase.Rollback()
        {
            Rollback();
        }

        #endregion
    }
}
