using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Dazzle.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AccountConfigLib
{
    /// <summary>
    /// Hooks between the page flows and the host's store list, and the certificate and signature
    /// checks the page and the GACS handling ask for.
    /// </summary>
    public static class AccountConfigCommon
    {
        // Delegates rather than events: the controller invokes them directly.
        public static EventHandler GetAccountsHandler { get; set; }
        public static EventHandler SwitchProviderHandler { get; set; }
        public static EventHandler CreateDummyProviderHandler { get; set; }

        /// <summary>
        /// The first version of the controller's SetAddressDiscoveredStoreUrlsV2:
        /// {address, isEmail, storeUrls: ["url", ...]}; one CreateDummyProviderHandler call per URL.
        /// </summary>
        public static void SetAddressDiscoveredStoreURLs(string storeUrlWithAddress)
        {
            try
            {
                AddressDiscoveredStoreUrls discovered = JsonConvert.DeserializeObject<AddressDiscoveredStoreUrls>(storeUrlWithAddress);
                if (discovered?.storeUrls == null)
                {
                    Tracer.AccountConfig.Error("SetAddressDiscoveredStoreURLs: no store URLs in " + storeUrlWithAddress);
                    return;
                }
                foreach (string storeUrl in discovered.storeUrls)
                {
                    Tracer.AccountConfig.Trace("CreateDummyProvider called for storeurl = " + storeUrl);
                    CreateDummyProviderHandler?.Invoke(null, new CreateDummyProviderArgs
                    {
                        storeUrl = storeUrl,
                        sourceAddress = discovered.address,
                        isEmail = discovered.isEmail,
                        publicGACSEndpoint = string.Empty,
                        privateGACSEndpoint = string.Empty
                    });
                }
            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error($"SetAddressDiscoveredStoreURLs threw an exception = {e}");
            }
        }

        /// <summary>
        /// certificate is a base64 DER certificate; isValid tells whether its chain builds to a
        /// root the machine trusts. Input that is not a certificate answers a failure.
        /// </summary>
        public static AccountConfigCallbackResponse ValidateCertChain(string certificate)
        {
            X509Certificate2 cert;
            try
            {
                cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentNullException)
            {
                Tracer.AccountConfig.Error("ValidateCertChain: not a base64 DER certificate: " + e.Message);
                return AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.CertificateWarning, "The certificate is not a base64 DER certificate: " + e.Message, "");
            }
            using (cert)
            {
                return AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new ValidateCertificateAndPayloadCallback
                {
                    isValid = IsTrustedChain(cert, null)
                });
            }
        }

        /// <summary>
        /// json is {signature, payload}: signature is a base64 detached CMS (PKCS#7) signature over
        /// the UTF-8 payload. isValid tells whether the signature and its signer's chain check out.
        /// Malformed JSON, missing fields or bad base64 answer a failure.
        /// </summary>
        public static AccountConfigCallbackResponse ValidateCertChainAndPayload(string json)
        {
            return ValidateSignedPayload(json);
        }

        /// <summary>
        /// The page's signed config settings, {signature, payload}, checked as in
        /// ValidateCertChainAndPayload.
        /// </summary>
        public static AccountConfigCallbackResponse ValidateConfigSettings(string json)
        {
            return ValidateSignedPayload(json);
        }

        private static AccountConfigCallbackResponse ValidateSignedPayload(string json)
        {
            byte[] signature;
            string payload;
            try
            {
                JObject request = JObject.Parse(json);
                string signatureText = request.Value<string>("signature");
                payload = request.Value<string>("payload");
                if (string.IsNullOrWhiteSpace(signatureText) || payload == null)
                {
                    throw new FormatException("signature and payload are required");
                }
                signature = Convert.FromBase64String(signatureText);
            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error("Signed payload input is not usable: " + e.Message);
                return AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.DefaultAppConfigError, "Invalid signature and payload input: " + e.Message, "");
            }
            return AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new ValidateCertificateAndPayloadCallback
            {
                isValid = IsTrustedSignature(signature, payload)
            });
        }

        private static bool IsTrustedSignature(byte[] signature, string payload)
        {
            try
            {
                SignedCms signedCms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(payload)), true);
                signedCms.Decode(signature);
                signedCms.CheckSignature(true);
                if (signedCms.SignerInfos.Count == 0)
                {
                    return false;
                }
                foreach (SignerInfo signer in signedCms.SignerInfos)
                {
                    if (signer.Certificate == null || !IsTrustedChain(signer.Certificate, signedCms.Certificates))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (CryptographicException e)
            {
                Tracer.AccountConfig.Error("Signature check failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the chain against the machine's trust store. Revocation is checked online; a
        /// revocation server that cannot be reached does not fail the chain, a revoked
        /// certificate does.
        /// </summary>
        private static bool IsTrustedChain(X509Certificate2 certificate, X509Certificate2Collection extraCertificates)
        {
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                if (extraCertificates != null)
                {
                    chain.ChainPolicy.ExtraStore.AddRange(extraCertificates);
                }
                bool trusted = chain.Build(certificate);
                if (!trusted)
                {
                    List<string> problems = new List<string>();
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        problems.Add(status.Status.ToString());
                    }
                    Tracer.AccountConfig.Trace("Certificate chain of " + certificate.Subject + " is not trusted: " + string.Join(", ", problems));
                }
                return trusted;
            }
        }

        private class AddressDiscoveredStoreUrls
        {
            public string address;
            public bool isEmail;
            public List<string> storeUrls;
        }
    }
}
