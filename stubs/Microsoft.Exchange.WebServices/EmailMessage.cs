// A small replacement of the EWS client library: only the members that src/ uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum MapiPropertyType
    {
        SystemTime
    }

    public class ExtendedPropertyDefinition
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            Tag = tag;
            MapiType = mapiType;
        }

        public int Tag { get; private set; }

        public MapiPropertyType MapiType { get; private set; }
    }

    public class EmailMessage
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        private readonly ExchangeService service;
        private readonly Dictionary<ExtendedPropertyDefinition, object> extendedProperties = new Dictionary<ExtendedPropertyDefinition, object>();

        public EmailMessage(ExchangeService service)
        {
            this.service = service;
            ToRecipients = new List<string>();
        }

        public List<string> ToRecipients { get; private set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            extendedProperties[extendedPropertyDefinition] = value;
        }

        /// <summary>
        /// Sends the message as it stands now and saves a copy in Sent Items.
        /// </summary>
        public void SendAndSaveCopy()
        {
            // Every extended property value is converted to a DateTime and written in round-trip
            // form, whatever type its definition names.
            XElement message = new XElement(Types + "Message",
                new XElement(Types + "Subject", Subject),
                new XElement(Types + "Body", new XAttribute("BodyType", "Text"), Body),
                extendedProperties.Select(p => new XElement(Types + "ExtendedProperty",
                    new XElement(Types + "ExtendedFieldURI",
                        new XAttribute("PropertyTag", "0x" + p.Key.Tag.ToString("x")),
                        new XAttribute("PropertyType", p.Key.MapiType)),
                    new XElement(Types + "Value", XmlConvert.ToString(Convert.ToDateTime(p.Value, CultureInfo.InvariantCulture), XmlDateTimeSerializationMode.RoundtripKind)))),
                new XElement(Types + "ToRecipients", ToRecipients.Select(r =>
                    new XElement(Types + "Mailbox", new XElement(Types + "EmailAddress", r)))));

            XDocument request = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "t", Types),
                new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Header",
                    new XElement(Types + "RequestServerVersion", new XAttribute("Version", service.RequestedServerVersion))),
                new XElement(Soap + "Body",
                    new XElement(Messages + "CreateItem", new XAttribute("MessageDisposition", "SendAndSaveCopy"),
                        new XElement(Messages + "SavedItemFolderId",
                            new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "sentitems"))),
                        new XElement(Messages + "Items", message)))));

            string redirection;
            XDocument answer = service.Send(service.Url, request.ToString(), "Ews", out redirection);
            if (redirection != null)
            {
                throw new WebException("The server redirected the message to " + redirection);
            }
            XElement error = answer.Descendants().FirstOrDefault(e => (string)e.Attribute("ResponseClass") == "Error");
            if (error != null)
            {
                // An Error response class is thrown here as InvalidOperationException carrying
                // MessageText, where the library throws ServiceResponseException.
                throw new InvalidOperationException((string)error.Element(Messages + "MessageText"));
            }
        }
    }
}
