/*
 * Builds one settings object holding the sender's credentials, recipients, subject, file path and
 * lines-per-message limit, read either from six command-line arguments or from a config file under
 * the roaming application data folder. GetUserData loads the shared static instance on the first
 * successful call and returns the same instance afterwards. Either loader resets it to null when
 * any step throws, so a null result means loading failed and the error message has already been
 * printed.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Configuration;
using System.Security;

namespace LogFileMailer365.Auth
{
    public class UserData : IUserData
    {
        #region Properties
        /// <summary>
        /// Cached instance; it stays null after a failed load, so the next GetUserData call tries
        /// loading again.
        /// </summary>
        private static UserData userData;

        /// <summary>
        /// UserEmailAddress, getter
        /// </summary>
        public string UserEmailAddress { get; private set; }

        /// <summary>
        /// UserPassword, getter
        /// </summary>
        public SecureString UserPassword { get; private set; }

        /// <summary>
        /// AutoDiscoverUrl, getter and setter
        /// </summary>
        public Uri AutodiscoverUrl { get; set; }

        /// <summary>
        /// RecipientsUrls, getter and setter
        /// </summary>
        public string[] RecipientsUrls { get; set; }

        /// <summary>
        /// MaxLinesLength, getter and setter
        /// </summary>
        public int MaxLinesLength { get; set; }

        /// <summary>
        /// MailSubject, getter and setter
        /// </summary>
        public string MailSubject { get; set; }

        /// <summary>
        /// FilePath, getter and setter
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// Fixed value handed to the ExchangeService constructor; it is not read from arguments or
        /// config.
        /// </summary>
        public ExchangeVersion Version
        {
            get
            {
                return ExchangeVersion.Exchange2010_SP2;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Check params length. If length == 0, then get params from App.config.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static IUserData GetUserData(string[] args)
        {
            if (userData == null)
            {
                // Any non-empty argument array is taken as the full six-argument form; with fewer
                // entries the indexing below throws and the instance is reset to null.
                if (args.Length > 0)
                {
                    GetUserDataFromParams(args);
                }
                else
                {
                    GetUserDataFromAppConfig();
                }
            }
            return userData;
        }

        /// <summary>
        /// get user data from parameters.
        /// </summary>
        /// <param name="args"></param>
        private static void GetUserDataFromParams(string[] args)
        {
            try
            {
                userData = new UserData();
                // Recipients are split on semicolons, so "a@x;b@y;" gives three entries with the
                // last one empty, which the sender skips.
                userData.RecipientsUrls = args[0].Split(';');
                userData.FilePath = EscapeFilePath(args[1]);
                userData.MailSubject = args[2];
                userData.UserEmailAddress = args[3];

                // The password is copied character by character into a SecureString, which is then
                // made read-only so nothing more can be appended.
                SecureString secString = new SecureString();

                foreach (char c in args[4])
                {
                    secString.AppendChar(c);
                }
                userData.UserPassword = secString;
                userData.UserPassword.MakeReadOnly();

                // Non-numeric text makes Convert.ToInt32 throw and nulls the instance; zero or
                // negative values pass here but later yield no mail bodies.
                userData.MaxLinesLength = Convert.ToInt32(args[5]);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                userData = null;
            }
        }

        /// <summary>
        /// get user data from App.config file.
        /// </summary>
        private static void GetUserDataFromAppConfig()
        {
            try
            {
                userData = new UserData();
                userData.RecipientsUrls = GetAppSettingsValue("RecipientsUrls").Split(';');
                userData.FilePath = EscapeFilePath(GetAppSettingsValue("FilePath"));
                userData.MailSubject = GetAppSettingsValue("Subject");
                userData.UserEmailAddress = GetAppSettingsValue("UserUri");

                SecureString secString = new SecureString();

                foreach (char c in GetAppSettingsValue("UserPassword"))
                {
                    secString.AppendChar(c);
                }
                userData.UserPassword = secString;
                userData.UserPassword.MakeReadOnly();


                userData.MaxLinesLength = Convert.ToInt32(GetAppSettingsValue("MaxLinesLength"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                userData = null;
            }
        }

        private static string GetAppSettingsValue(string key)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Resolves to the ApplicationData folder, then a LogFileMailer365 subfolder, then
            // LogFileMailer365.exe.config, not the executable's own config file; the file is
            // reopened for every key.
            string path = string.Format("{0}\\{1}\\{1}.exe.config", appData, AppSettings.AppName);
            fileMap.ExeConfigFilename = path;

            System.Configuration.Configuration appConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            KeyValueConfigurationElement setting = appConfig.AppSettings.Settings[key];
            // A missing key throws, and the calling loader catches it, so any absent setting makes
            // the whole load fail.
            if (setting == null)
            {
                throw new ArgumentNullException();
            }

            return setting.Value;
        }

        /// <summary>
        /// Escape filepath symbols to get out local path, example: /usr/path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string EscapeFilePath(string path)
        {
            Uri uri = new Uri(path);
            return uri.LocalPath;
        }
        #endregion
    }
}
