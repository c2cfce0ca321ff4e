/*
 * Lists the states a delivery of an incoming message can be in.
 */
namespace Elmerio.Galrodex.Model
{
    public enum DeliveryStatusValue
    {
        InProgress,
        Delivered,
        Failed,
        FailedPermanently,
        HandledByPreprocessor
    }
}
