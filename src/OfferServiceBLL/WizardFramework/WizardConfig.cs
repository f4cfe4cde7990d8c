/*
 * Two flags: whether the AppEsteem flow is supported, and whether the install run enabled it.
 */
namespace OfferServiceBLL.WizardFramework
{
    public class WizardConfig
    {
        public bool SupportAppEsteemFlow { get; set; }
        public bool AppEsteemFlowEnable { get; set; }
    }
}
