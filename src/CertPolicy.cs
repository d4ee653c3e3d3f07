/*
 * Accepts a server's TLS certificate only when the platform's own validation reported no policy
 * errors at all.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Managed
{
    public class CertPolicy
    {
        public CertPolicy()
        {
        }
        public static bool ValidateRemoteCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }
    }
}
