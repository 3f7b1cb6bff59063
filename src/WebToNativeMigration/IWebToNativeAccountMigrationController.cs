/*
 * Single operation that migrates an account given global state, a store URL and a gateway URL.
 */
using Dazzle.Model;

namespace WebToNativeMigration
{
    public interface IWebToNativeAccountMigrationController
    {
        void MigrateAccountFromWebToNative(IGlobalState state, string storeUrl, string gatewayUrl);
    }
}
