using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Net;

namespace LogFileMailer365.Auth
{
    public static class Service
    {
        /// <summary>
        /// Static constructor to set initial config values.
        /// </summary>
        static Service()
        {
            // Forces CertificateCallback's static constructor, so the certificate callback is in
            // place before any connection made through this class.
            CertificateCallback.Initialize();
        }

        #region Methods
        /// <summary>
        /// Validates the redirection URL.
        /// </summary>
        /// <param name="redirectionUrl">The redirection URL.</param>
        /// <returns>True if the redirection URL is valid, false otherwise</returns>
        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            // The default for the validation callback is to reject the URL.
            bool result = false;

            // A malformed or relative URL throws UriFormatException, which is not caught here.
            Uri redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials. 
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Initialize mail service
        /// </summary>
        /// <param name="userData"></param>
        /// <returns></returns>
        public static ExchangeService ConnectToService(IUserData userData)
        {
            return ConnectToService(userData, null);
        }

        /// <summary>
        /// Initialize mail service
        /// </summary>
        /// <param name="userData"></param>
        /// <returns></returns>
        public static ExchangeService ConnectToService(IUserData userData, ITraceListener listener)
        {
            ExchangeService service = new ExchangeService(userData.Version);
            if (listener != null)
            {
                service.TraceListener = listener;
                // Each trace goes to the listener; TraceListener writes every trace type to its
                // own file.
                service.TraceFlags = TraceFlags.All;
                service.TraceEnabled = true;
            }
            service.Credentials = new NetworkCredential(userData.UserEmailAddress, userData.UserPassword);
            if (userData.AutodiscoverUrl == null)
            {
                // Autodiscover follows a redirect only when RedirectionUrlValidationCallback
                // returns true, which happens just for https URLs.
                service.AutodiscoverUrl(userData.UserEmailAddress, RedirectionUrlValidationCallback);
                // Caching the discovered EWS URL on userData lets later calls with the same
                // instance skip autodiscovery.
                userData.AutodiscoverUrl = service.Url;
            }
            else
            {
                service.Url = userData.AutodiscoverUrl;
            }
            return service;
        }

        #endregion
    }
}
