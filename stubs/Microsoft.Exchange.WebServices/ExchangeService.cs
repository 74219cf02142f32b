// A small replacement of the EWS client library: only the members that src/ uses.
using Microsoft.Exchange.WebServices.Autodiscover;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
}

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2010_SP2
    }

    [Flags]
    public enum TraceFlags : long
    {
        All = long.MaxValue
    }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public class ExchangeService
    {
        private const int MaxRedirections = 10;

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; private set; }

        public ITraceListener TraceListener { get; set; }

        public TraceFlags TraceFlags { get; set; }

        public bool TraceEnabled { get; set; }

        public ICredentials Credentials { get; set; }

        /// <summary>
        /// The EWS address of the mailbox.
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// Finds Url by autodiscover at the domain of the e-mail address, following only the redirections that the callback accepts.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            XNamespace ns = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
            string request = new XDocument(new XElement(ns + "Autodiscover", new XElement(ns + "Request",
                new XElement(ns + "EMailAddress", emailAddress),
                new XElement(ns + "AcceptableResponseSchema", "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a")))).ToString();

            // This stub tries only https at the address's own domain and then follows
            // redirections, whereas the library also tries other autodiscover endpoints, such as
            // the autodiscover host under the domain, before failing.
            Uri url = new Uri("https://" + emailAddress.Substring(emailAddress.IndexOf('@') + 1) + "/autodiscover/autodiscover.xml");
            for (int i = 0; i <= MaxRedirections; i++)
            {
                string redirection;
                XDocument answer = Send(url, request, "Autodiscover", out redirection);
                if (redirection == null)
                {
                    XElement ewsUrl = answer.Descendants().FirstOrDefault(e => e.Name.LocalName == "EwsUrl");
                    if (ewsUrl == null)
                    {
                        throw new InvalidOperationException("The autodiscover answer for " + emailAddress + " holds no EWS address.");
                    }
                    Url = new Uri(ewsUrl.Value);
                    return;
                }
                if (!validateRedirectionUrlCallback(redirection))
                {
                    throw new InvalidOperationException("Autodiscover redirection to " + redirection + " was refused.");
                }
                url = new Uri(url, redirection);
            }
            throw new InvalidOperationException("Autodiscover for " + emailAddress + " was redirected too many times.");
        }

        /// <summary>
        /// Posts the XML with the credentials, traces it and its answer, and returns the answer; a redirection's target goes out instead.
        /// </summary>
        internal XDocument Send(Uri url, string xml, string traceType, out string redirection)
        {
            Trace(traceType + "Request", xml);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Credentials = Credentials;
            request.AllowAutoRedirect = false;
            byte[] body = Encoding.UTF8.GetBytes(xml);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string answer = reader.ReadToEnd();
                Trace(traceType + "Response", answer);
                int status = (int)response.StatusCode;
                redirection = status >= 300 && status < 400 ? response.Headers[HttpResponseHeader.Location] : null;
                if (status >= 400)
                {
                    throw new WebException("The server answered " + status + ": " + answer);
                }
                return redirection == null ? XDocument.Parse(answer) : null;
            }
        }

        private void Trace(string traceType, string traceMessage)
        {
            // TraceFlags is never read here, so every trace type reaches the listener once tracing
            // is enabled, whereas the library passes on only the types whose flag is set.
            if (TraceEnabled && TraceListener != null)
            {
                TraceListener.Trace(traceType, traceMessage);
            }
        }
    }
}
