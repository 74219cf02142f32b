using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace LogFileMailer365.Auth
{
    /// <summary>
    /// Touching any member, such as the empty Initialize, runs the static constructor that installs
    /// the certificate callback.
    /// </summary>
    public static class CertificateCallback
    {
        /// <summary>
        /// This static constructor add server Certificate callback method.
        /// </summary>
        static CertificateCallback()
        {
            // This replaces any callback already set on ServicePointManager and applies to every
            // HTTPS connection in the process, not only Exchange ones.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
        }

        /// <summary>
        /// Method for Static initialization of the CertificateCallback
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// Whit this callBack checking certificate validation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private static bool CertificateValidationCallBack(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // If there are no errors then callback true
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // If errors type is RemoteCertificateChainErrors then it cannot verify revocation for certificate.
            // So if has any other error then return false.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // Only the exact RemoteCertificateChainErrors flag reaches here; combined flags,
                // such as a name mismatch plus chain errors, fall to false. With a null chain or
                // status list, true is returned without checks.
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (var status in chain.ChainStatus)
                    {
                        // A status is skipped only when subject equals issuer and the status is
                        // UntrustedRoot; any other status except NoError rejects the certificate.
                        if ((certificate.Subject == certificate.Issuer) && (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }
                        else
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid, so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for self-signed certificates. These certificates are valid
                // for default Exchange server installations, so return true.
                return true;
            }
            else
            {
                // In all other cases, return false.
                return false;
            }
        }
    }
}
