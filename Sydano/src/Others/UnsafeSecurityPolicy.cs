/*
 * Instate installs Validator as the process-wide ServicePointManager certificate callback;
 * Validator returns true only when the handshake reported no SslPolicyErrors.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Others
{
	public class UnsafeSecurityPolicy
	{
		public UnsafeSecurityPolicy ()
		{
		}
		
		public static bool Validator (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
		{
			return policyErrors == System.Net.Security.SslPolicyErrors.None;
		}
		
		public static void Instate ()
		{
			ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback (Validator);
		}
	}
}
