/*
 * Entry point for installing a user's offers; the shorter overload omits the rejection-reason
 * flag, and both return a result string.
 */
using System.Collections.Generic;
using OfferServiceBLL.WizardFramework;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL.Interfaces
{
    public interface IOfferInstallationService
    {
        string Install(List<OfferInstallData> offersInstallData, WizardConfig wizardConfig);

        string Install(List<OfferInstallData> offersInstallData, WizardConfig wizardConfig, bool sendRejectionReason);
    }
}
