// Stand-in for the host's certificate dialog (Dazzle.BaseClassLibrary.Utility): the Windows dialog is
// not rebuilt; the certificate asked to be shown is traced instead.
using System;
using System.Security.Cryptography.X509Certificates;
using Dazzle.Logger;

namespace Dazzle.BaseClassLibrary.Utility
{
    public static class CertificateViewer
    {
        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr ownerHandle)
        {
            if (certificate == null)
            {
                Tracer.UI.Trace("DisplayCertificate: no certificate to show.");
                return;
            }

            Tracer.UI.Trace($"DisplayCertificate (owner window {ownerHandle}): subject {certificate.Subject}, " +
                $"issuer {certificate.Issuer}, thumbprint {certificate.Thumbprint}.");
        }
    }
}
