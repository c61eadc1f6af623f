using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace XMPPLib.messages
{
    /// <summary>
    /// One top-level element below the stream root. XMPPStream.Read creates the class that
    /// XMPPTypes maps the element's name and namespace to, a plain Message for an element no class
    /// is mapped to, and fills it through FromXml; Write sends what ToXml builds.
    /// </summary>
    public class Message
    {
        public static readonly XNamespace NsClient = "jabber:client";
        public static readonly XNamespace NsStream = "http://etherx.jabber.org/streams";
        public static readonly XNamespace NsStreamErrors = "urn:ietf:params:xml:ns:xmpp-streams";
        public static readonly XNamespace NsTLS = "urn:ietf:params:xml:ns:xmpp-tls";
        public static readonly XNamespace NsSASL = "urn:ietf:params:xml:ns:xmpp-sasl";
        public static readonly XNamespace NsBind = "urn:ietf:params:xml:ns:xmpp-bind";
        public static readonly XNamespace NsSession = "urn:ietf:params:xml:ns:xmpp-session";
        public static readonly XNamespace NsCompressFeature = "http://jabber.org/features/compress";
        public static readonly XNamespace NsCompress = "http://jabber.org/protocol/compress";
        /// <summary>
        /// XEP-0233: the server's host name for mechanisms that need one (GSSAPI).
        /// </summary>
        public static readonly XNamespace NsHostname = "urn:xmpp:domain-based-name:1";

        /// <summary>
        /// A new random id for stanzas and streams.
        /// </summary>
        public static string GenerateID()
        {
            return Guid.NewGuid().ToString("N");
        }

        public virtual XElement ToXml()
        {
            throw new NotSupportedException("This element can not be written.");
        }

        public virtual void FromXml(XElement element)
        {
        }

        /// <summary>
        /// The element name of an error condition: HostUnknown is host-unknown.
        /// </summary>
        protected static string ToXmlName(Enum value)
        {
            return Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", "-").ToLowerInvariant();
        }

        /// <summary>
        /// The member whose element name is the given one, or the fallback.
        /// </summary>
        protected static T FromXmlName<T>(string name, T fallback)
        {
            return Enum.GetValues(typeof(T)).Cast<T>().Where(v => ToXmlName((Enum)(object)v) == name).DefaultIfEmpty(fallback).First();
        }

        /// <summary>
        /// The local name of the first child in the namespace, the error condition of a failure.
        /// </summary>
        protected static string FirstChildName(XElement element, XNamespace ns)
        {
            return element.Elements().Where(e => e.Name.Namespace == ns && e.Name.LocalName != "text").Select(e => e.Name.LocalName).FirstOrDefault();
        }

        /// <summary>
        /// An empty element carries no text (null).
        /// </summary>
        protected static string TextOrNull(XElement element)
        {
            return element == null || element.Value.Length == 0 ? null : element.Value;
        }
    }
}
