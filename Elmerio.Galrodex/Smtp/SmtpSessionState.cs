/*
 * Steps of an SMTP session, in the order commands must arrive.
 */
namespace Elmerio.Galrodex.Smtp
{
    public enum SmtpSessionState
    {
        Connected,
        HeloCommandReceived,
        MailCommandReceived,
        RcptCommandReceived,
        DataCommandReceived
    }
}
