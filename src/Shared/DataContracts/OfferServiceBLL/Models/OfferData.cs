/*
 * Record of a user's past choices on one offer; tests show HasBeenAccepted stops a repeat accept
 * and install.
 */
namespace Shared.DataContracts.OfferServiceBLL.Models
{
    public class OfferData
    {
        public string OfferId { get; set; }
        public bool HasBeenAccepted { get; set; }
        public bool HasBeenSkipAll { get; set; }
        public bool HasBeenDeclined { get; set; }
    }
}
