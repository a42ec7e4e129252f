using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Sydano.Common
{
	/// <summary>
    /// Server certificate validation, used by https:// server requests.
	/// </summary>
    public class UnsafeSecurityPolicy
    {
        /// <summary>
        /// A certificate is accepted only when the platform reports no policy errors, and sender,
        /// certificate and chain get no further checks.
        /// </summary>
        public static bool Validator(Object sender,
            X509Certificate certificate, X509Chain chain,
            SslPolicyErrors policyErrors)
        {
            // Validates certificates.
            return policyErrors == SslPolicyErrors.None;
        }

        // Add this to Main() to enable validation.
        public static void Instate()
        {
            // Replaces any earlier callback for every ServicePointManager request in the
            // AppDomain.
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(Validator);
        }
    }

}
