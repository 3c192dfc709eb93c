/*
 * Gathers fixed product settings as constants: licensing identifiers, a sandbox switch, activation
 * and trial limits, and the purchase, website, support and portal addresses.
 */
namespace DiskSpaceViewer
{
    internal static class ProductInfo
    {
        public const string OrganizationId = "YOUR_ORGANIZATION_ID";
        public const string BenefitId      = "YOUR_BENEFIT_ID";

        /// <summary>
        /// Being a bool const, any branch that tests this flag is fixed when the program is built.
        /// </summary>
        public const bool PolarSandbox = false;

        public const int Activations = 3;
        public const int TrialDays   = 14;

        public const string BuyUrl     = "https://buy.polar.sh/YOUR_CHECKOUT_LINK_ID";
        public const string WebsiteUrl = "https://www.product-site.example";
        public const string SupportEmail = "support@product-site.example";
        // Polar customer portal, where buyers manage their own license
        // activations after install.
        public const string PortalUrl  = "https://polar.sh/example-org/portal";
    }
}
