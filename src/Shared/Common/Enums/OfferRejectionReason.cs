namespace Shared.Common.Enums
{
    /// <summary>
    /// Other rejection reasons arrive as numbers.
    /// </summary>
    public enum OfferRejectionReason
    {
        None,
        SkippedAll
    }
}
