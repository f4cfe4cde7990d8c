namespace OfferServiceBLL.Interfaces
{
    public interface IOfferValidatorService
    {
        /// <summary>
        /// Takes an offer's registry name, or a post-check value as "Storage||value".
        /// </summary>
        bool IsOfferInstalled(string registryName);
    }
}
