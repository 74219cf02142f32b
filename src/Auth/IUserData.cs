using Microsoft.Exchange.WebServices.Data;
using System;
using System.Security;

namespace LogFileMailer365.Auth
{
    /// <summary>
    /// AutodiscoverUrl is settable so Service.ConnectToService can store the discovered endpoint
    /// and skip autodiscovery on later connections.
    /// </summary>
    public interface IUserData
    {
        /// <summary>
        /// UserEmailAddress, getter
        /// </summary>
        string UserEmailAddress { get; }

        /// <summary>
        /// UserPassword, getter
        /// </summary>
        SecureString UserPassword { get; }

        /// <summary>
        /// RecipientsUrls, getter and setter
        /// </summary>
        string[] RecipientsUrls { get; set; }

        /// <summary>
        /// MaxLinesLength, getter and setter
        /// </summary>
        int MaxLinesLength { get; set; }

        /// <summary>
        /// MailSubject, getter and setter
        /// </summary>
        string MailSubject { get; set; }

        /// <summary>
        /// FilePath, getter and setter
        /// </summary>
        string FilePath { get; set; }

        /// <summary>
        /// Selects the EWS schema version the ExchangeService is created with.
        /// </summary>
        ExchangeVersion Version { get; }

        /// <summary>
        /// AutoDiscoverUrl, getter and setter
        /// </summary>
        Uri AutodiscoverUrl { get; set; }
    }
}
