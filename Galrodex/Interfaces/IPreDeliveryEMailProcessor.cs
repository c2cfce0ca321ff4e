/*
 * Contract for e-mail processors run before delivery, each with a Priority.
 */
using Elmerio.Galrodex.Model;


namespace Elmerio.Galrodex.Interfaces
{
    public interface IPreDeliveryEMailProcessor
    {
        int Priority { get; }
        
        PreDeliveryProcessingResult ProcessEmail(IncomingEMail email);
    }
}
