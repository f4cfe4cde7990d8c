/*
 * Install type marking a web-page offer; tests expect an accepted one to produce no event.
 */
namespace Shared.Common.Constants
{
    public static class OfferInstallTypes
    {
        public const string WebPageOffer = "WebPageOffer";
    }
}
