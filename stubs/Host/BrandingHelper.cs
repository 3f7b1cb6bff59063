// Stand-in for the host's branding (BrandingHelper): the product name shown in captions and the
// branding type reported to the page, both settable by the host.
namespace BrandingHelper
{
    public static class BrandingHelper
    {
        public static string BrandName { get; set; } = "Desktop Client";

        public static string BrandingType { get; set; } = "Default";
    }
}
