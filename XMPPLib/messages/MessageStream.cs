/*
 * Maps two stream-level elements: the features list a server sends after each stream start, and
 * the stream error that ends a stream. Each optional feature is a nullable field. ToXml writes
 * only the non-null ones, and FromXml creates a field only for each child it finds. The client
 * states read these fields to choose the next step: TLS, compression, SASL or binding.
 */
using System.Linq;
using System.Xml.Linq;

namespace XMPPLib.messages
{
    /// <summary>
    /// stream:features: what the receiving entity offers next. A null member is not offered.
    /// </summary>
    public class MessageStreamFeatures : Message
    {
        public class SASLMechanismList
        {
            /// <summary>
            /// Wire names in the order offered; null leaves the mechanisms out.
            /// </summary>
            public string[] Mechanisms;
            /// <summary>
            /// Written inside the mechanisms element, so it appears only when Mechanisms is not
            /// null.
            /// </summary>
            public string Hostname;
        }

        public MessageTLSStart SSL;
        public SASLMechanismList SASLMechanisms;
        public string[] CompressionMechanisms;
        public MessageBind Binding;
        /// <summary>
        /// Any non-null object means the session feature is offered.
        /// </summary>
        public object Session;

        public override XElement ToXml()
        {
            // The xmlns:stream declaration makes the element print with the stream prefix.
            return new XElement(NsStream + "features", new XAttribute(XNamespace.Xmlns + "stream", NsStream),
                SSL?.ToXml(),
                SASLMechanisms?.Mechanisms == null ? null : new XElement(NsSASL + "mechanisms",
                    SASLMechanisms.Mechanisms.Select(m => new XElement(NsSASL + "mechanism", m)),
                    SASLMechanisms.Hostname == null ? null : new XElement(NsHostname + "hostname", SASLMechanisms.Hostname)),
                CompressionMechanisms == null ? null : new XElement(NsCompressFeature + "compression",
                    CompressionMechanisms.Select(m => new XElement(NsCompressFeature + "method", m))),
                Binding?.ToXml(),
                Session == null ? null : new XElement(NsSession + "session"));
        }

        public override void FromXml(XElement element)
        {
            XElement e = element.Element(NsTLS + "starttls");
            if (e != null)
            {
                SSL = new MessageTLSStart();
                SSL.FromXml(e);
            }
            e = element.Element(NsSASL + "mechanisms");
            if (e != null)
            {
                // A mechanisms element with no mechanism children gives an empty array, not null,
                // so StateSASLClient still treats SASL as offered and then finds no common
                // mechanism.
                SASLMechanisms = new SASLMechanismList()
                {
                    Mechanisms = e.Elements(NsSASL + "mechanism").Select(m => m.Value).ToArray(),
                    Hostname = (string)e.Element(NsHostname + "hostname")
                };
            }
            e = element.Element(NsCompressFeature + "compression");
            // Likewise, an empty compression element gives an empty array, which
            // StateCompressClient declines by returning false.
            if (e != null)
                CompressionMechanisms = e.Elements(NsCompressFeature + "method").Select(m => m.Value).ToArray();
            e = element.Element(NsBind + "bind");
            if (e != null)
            {
                Binding = new MessageBind();
                Binding.FromXml(e);
            }
            if (element.Element(NsSession + "session") != null)
                Session = new object();
        }
    }

    /// <summary>
    /// stream:error: the condition that ends the stream.
    /// </summary>
    public class MessageStreamError : Message
    {
        /// <summary>
        /// The conditions this library sends; a condition received that is not listed reads as
        /// UndefinedCondition.
        /// </summary>
        public enum StreamErrorSummarys
        {
            HostUnknown,
            InternalServerError,
            InvalidXml,
            NotAuthorized,
            UnsupportedVersion,
            UndefinedCondition
        }

        /// <summary>
        /// Defaults to UndefinedCondition, so an error sent without a summary set still names a
        /// valid condition.
        /// </summary>
        public StreamErrorSummarys ErrorSummary = StreamErrorSummarys.UndefinedCondition;

        public override XElement ToXml()
        {
            // The condition is written as an empty child in the stream errors namespace, named by
            // ToXmlName from the enum member.
            return new XElement(NsStream + "error", new XAttribute(XNamespace.Xmlns + "stream", NsStream),
                new XElement(NsStreamErrors + ToXmlName(ErrorSummary)));
        }

        public override void FromXml(XElement element)
        {
            // Only the first child in the stream errors namespace is used; any other children are
            // ignored.
            ErrorSummary = FromXmlName(FirstChildName(element, NsStreamErrors), StreamErrorSummarys.UndefinedCondition);
        }
    }
}
