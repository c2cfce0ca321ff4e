/*
 * Holds eight counts, by delivery state for e-mails and SMS separately, as the single result of
 * the delivery status summary.
 */
namespace Elmerio.Galrodex.Model.Views
{
    public class DeliveryStatusView
    {
        public int UndeliveredSms { get; set; }

        public int UndeliveredEMails { get; set; }

        public int EMailsInProgress { get; set; }

        public int SmsInProgress { get; set; }

        public int DeliveredEMails { get; set; }

        public int DeliveredSms { get; set; }

        public int FailedEMails { get; set; }

        public int FailedSms { get; set; }
    }
}
