/*
 * Declares the data-access contract for the message store. It offers generic insert, update and
 * delete for any record type, and filtered queries over e-mails, SMS messages, delivery attempts,
 * delivery statuses, known users and their web roles. Joined sender-and-recipient views support
 * status and date filters with offset and count for listings, and matching count methods give
 * totals. It also exposes explicit transaction calls, a backup to a named file and a read of the
 * configuration entry.
 */
using System;
using System.Collections.Generic;
using Elmerio.Galrodex.Model.Configuration;
using Elmerio.Galrodex.Model.Views;
using SQLite;

namespace Elmerio.Galrodex.Model
{
    public interface IDatabase
    {
        int Delete<T>(T instance);

        int Insert<T>(T instance);
        int InsertAll<T>(IEnumerable<T> instances);

        /// <summary>
        /// Has a public setter, so callers as well as the implementer can change this flag.
        /// </summary>
        bool IsInitialized { get; set; }

        /// <summary>
        /// Predicates throughout are Func delegates, not expression trees, so they can only be run
        /// as .NET code against each candidate object and cannot be translated into query text.
        /// </summary>
        IEnumerable<DeliveryAttempt> QueryDeliveryAttempt(Func<DeliveryAttempt, bool> predicate);
        IEnumerable<DeliveryAttempt> QueryDeliveryAttemptsForIncomingEMail(IncomingEMail eMail, Func<DeliveryAttempt, bool> predicate = null);
        IEnumerable<DeliveryAttempt> QueryDeliveryAttemptsForIncomingSms(IncomingSms sms, Func<DeliveryAttempt, bool> predicate = null);

        IEnumerable<DeliveryStatus> QueryDeliveryStatus(Func<DeliveryStatus, bool> predicate);
        IEnumerable<IncomingEMail> QueryIncomingEMail(Func<IncomingEMail, bool> predicate = null);
        /// <summary>
        /// Takes a params array, so it can be called with several status values or with none at
        /// all.
        /// </summary>
        IEnumerable<IncomingEMail> QueryIncomingEMailWithoutStatus(params DeliveryStatusValue[] statusValues);
        /// <summary>
        /// Takes a single enum status, whereas the joined view methods below filter by a status
        /// string.
        /// </summary>
        IEnumerable<IncomingEMail> QueryIncomingEMailWithStatus(DeliveryStatusValue status, Func<IncomingEMail, bool> predicate = null);

        IEnumerable<IncomingSms> QueryIncomingSms(Func<IncomingSms, bool> predicate);
        IEnumerable<IncomingSms> QueryIncomingSmsWithoutStatus(params DeliveryStatusValue[] statusValues);
        IEnumerable<IncomingSms> QueryIncomingSmsWithStatus(DeliveryStatusValue status, Func<IncomingSms, bool> predicate = null);
        IEnumerable<KnownUser> QueryKnownUsers(Func<KnownUser, bool> predicate);
        IEnumerable<KnownUserWebRole> QueryUserWebRoles(Func<KnownUserWebRole, bool> predicate);
        IEnumerable<KnownUserWebRole> QueryKnownUserWebRolesForUser(KnownUser user, Func<KnownUserWebRole, bool> predicate = null);

        /// <summary>
        /// Every filter is optional: status defaults to the empty string, both dates to null,
        /// offset to 0 and count to -1, so a call with no arguments uses all of these defaults.
        /// </summary>
        IEnumerable<IncomingEMailWithSenderAndRecipientView> GetIncomingEMailsWithSenderAndRecipient(
            string status = "", DateTime? startDate = null,
            DateTime? endDate = null, int offset = 0, int count = -1);
        IEnumerable<IncomingSmsWithSenderAndRecipientView> GetIncomingSmsWithSenderAndRecipient(
            string status = "", DateTime? startDate = null,
            DateTime? endDate = null, int offset = 0, int count = -1);

        IEnumerable<IncomingEMailWithSenderAndRecipientView> GetIncomingEMailWithSenderAndRecipient(
            int incomingEMailId);
        IEnumerable<IncomingSmsWithSenderAndRecipientView> GetIncomingSmsWithSenderAndRecipient(
            int incomingSmsId);
        IEnumerable<SignalStrengthEntry> GetSignalStrengthEntries(
            DateTime? startDate = null, DateTime? endDate = null,
            int offset = 0, int count = -1);

        /// <summary>
        /// Takes the same status and date filters as the listing methods but no offset or count, so
        /// it can give the total for paging through those lists.
        /// </summary>
        int CountIncomingEMailWithSenderAndRecipient(
            string status = "", DateTime? startDate = null,
            DateTime? endDate = null);
        int CountIncomingSmsWithSenderAndRecipient(string status = "", DateTime? startDate = null,
            DateTime? endDate = null);

        /// <summary>
        /// This overload takes no arguments and returns one DeliveryStatusView of counts, unlike
        /// the predicate overload above that returns status rows.
        /// </summary>
        DeliveryStatusView QueryDeliveryStatus();
        KnownUser FindLastKnownUserWhoSentMailToMobile(string mobileAddress);
        bool UserHasWebRole(KnownUser user, string role);

        int Update<T>(T instance);
        int UpdateAll<T>(IEnumerable<T> instances);

        /// <summary>
        /// The condition is passed as text and defaults to the empty string.
        /// </summary>
        int CountRecords<T>(string whereCondition = "");
        int GetLastId<T>();

        ConfigurationEntry QueryConfiguration();

        void Backup(String filename);

        /// <summary>
        /// Transactions are opened and closed by separate calls, so the caller must follow each
        /// begin with exactly one commit or rollback.
        /// </summary>
        void BeginTransaction();
        void Commit();
        void Rollback();
    }
}
