/*
 * Outcome a pre-delivery processor reports for an incoming e-mail.
 */
namespace Elmerio.Galrodex
{
    public enum PreDeliveryProcessingResult
    {
        ProccessedAndUnhandled,
        ProcessedAndHandled
    }
}
