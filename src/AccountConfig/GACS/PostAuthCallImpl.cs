/*
 * Answers a post-auth IPC message by reading store info from the injected helper, treating the
 * store as cloud or on-premises by its cloudAccount flag, and passing the message to the matching
 * AuthHelper call.
 */
using AccountConfig.GACS;
using UpdaterServiceUtility.Models;
using Dazzle.Logger;
using UtilityDotNet;
using System;

namespace AccountConfig.GACS
{
    public class PostAuthCallImpl : IPostAuthCallImpl
    {
        private readonly CWAHelper _cwaHelper;

        public PostAuthCallImpl(CWAHelper cwaHelper)
        {
            // A null helper throws at construction, so makePostAuthCall can use it unchecked.
            _cwaHelper = cwaHelper ?? throw new ArgumentNullException(nameof(cwaHelper));
        }

        public string makePostAuthCall(GacsIpcMessage gacsIpcMessage)
        {
            // Stays empty if anything below throws, so callers get an empty string instead of an
            // exception.
            string response = string.Empty;
            try
            {
                var storeInfo = _cwaHelper.GetGacsStoreInfo();
                // Matches "True" ignoring case; null or any other value means on-premises.
                bool isCloud = bool.TrueString.Equals(storeInfo.cloudAccount, StringComparison.OrdinalIgnoreCase);

                // new Uri throws on a null or relative configUrl, which falls to the catch and
                // returns empty.
                Tracer.GACS.Trace($"[GACS_NEW][POST_AUTH]Is cloud store ({new Uri(storeInfo.configUrl).Host}): {isCloud}.");
                if (isCloud)
                {
                    response = AuthHelper.GetGacsResponseForCloud(gacsIpcMessage).ToString();
                }
                else
                {
                    response = AuthHelper.GetGacsResponseForOnPrem(gacsIpcMessage).ToString();
                }
            }
            catch (Exception ex)
            {
                Tracer.GACS.Trace($"[GACS_NEW][POST_AUTH]Exception occurred: {ex}");
            }

            return response;
        }
    }
}
