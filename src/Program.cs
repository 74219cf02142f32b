using LogFileMailer365.Auth;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LogFileMailer365
{
    class Program
    {
        private static IUserData userData = null;

        /// <summary>
        /// Checks the arguments, connects to the mail service and sends the file contents.
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Zero arguments means config-file mode and six or more means command-line mode; one
            // to five are rejected.
            if (args.Length > 0 && args.Length < 6)
            {
                Console.WriteLine(@"Please, run program without parameters or input 6 parameters: recipients e-mails(devided by ;), 
                                    e-mail file path, e-mail subject, user e-mail, user password, max lines length in e-mail");
                Console.WriteLine("\r\n");
                Console.WriteLine("Press or select Enter...");
                Console.Read();
            }
            else
            {
                // Logs are cleared before tracing starts, so the directory holds only this run's
                // logs.
                FileManager.DeleteLogFiles();

                userData = UserData.GetUserData(args);
                if (userData == null)
                {
                    Console.WriteLine("Press or select Enter...");
                    Console.Read();
                    return;
                }

                // Every EWS request and response of this run is traced to files in the log
                // directory.
                ExchangeService service = Service.ConnectToService(userData, new TraceListener());

                Console.WriteLine("Sending...");

                DelaySendEmail(service);

                // Printed once DelaySendEmail returns, even when no bodies were read and nothing
                // was sent.
                Console.WriteLine("All e-mails were sent successfully.");
                Console.WriteLine("You can find log files at '" + AppSettings.LogDirectoryPath + "'");

                Console.WriteLine("Press or select Enter...");
                Console.Read();
            }
        }

        private static void DelaySendEmail(ExchangeService service)
        {
            // Send an email message whose delivery is delayed by 1 minute.
            EmailMessage email = new EmailMessage(service);

            // Identify the recipients of the email message.
            foreach (string to in userData.RecipientsUrls)
            {
                // Empty entries from a trailing or doubled ';' are skipped.
                if(!string.IsNullOrEmpty(to))
                {
                    email.ToRecipients.Add(to);
                }
            }

            // Identify the subject and body of the email message.
            email.Subject = userData.MailSubject;

            // Delay the delivery of the email message.
            ExtendedPropertyDefinition PidTagDeferredSendTime = new ExtendedPropertyDefinition(16367, MapiPropertyType.SystemTime);
            // Current UTC time plus one minute, formatted with the invariant culture.
            String deferredSendTime = DateTime.Now.AddMinutes(1).ToUniversalTime().ToString(CultureInfo.InvariantCulture);
            email.SetExtendedProperty(PidTagDeferredSendTime, deferredSendTime);

            // Send one email message per body and save a copy.
            List<StringBuilder> mailBodies = FileManager.GetMailBody(userData.FilePath, userData.MaxLinesLength);
            // One message object is reused, so all bodies share recipients, subject and deferred
            // send time; an empty list sends nothing.
            foreach (StringBuilder mailBody in mailBodies)
            {
                email.Body = mailBody.ToString();
                // Each call sends the message with the current body and saves a copy to Sent
                // Items.
                email.SendAndSaveCopy();
            }
        }
    }
}
