/*
 * Filters vote on sender and recipient addresses, asked in descending Priority order; the spool
 * service takes each completed message.
 */
using Elmerio.Galrodex.Smtp;

namespace Elmerio.Galrodex.Smtp.Interfaces
{
    public interface IRecipientFilter
    {
        bool RecipientAccepted(string recipientAddress);
        int Priority { get; }
    }

    public interface ISenderFilter
    {
        bool SenderAccepted(string senderAddress);
        int Priority { get; }
    }

    public interface ISpoolService
    {
        void Spool(SmtpMessage message);
    }
}
