// Stand-in for the host's custom-portal (web store) provider (Dazzle.DeliveryServicesClient): a store
// list entry for a web store added through a custom portal.
using Dazzle.Model;

namespace Dazzle.DeliveryServicesClient
{
    public class CustomPortalProvider : StoreProvider
    {
        public CustomPortalProvider()
        {
            StoreType = StoreType.CustomPortal;
        }
    }
}
