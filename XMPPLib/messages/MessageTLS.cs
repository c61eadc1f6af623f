using System.Xml.Linq;

namespace XMPPLib.messages
{
    /// <summary>
    /// starttls: offered in features (ForceSSL sends required), or the client's request.
    /// </summary>
    public class MessageTLSStart : Message
    {
        public bool ForceSSL;

        public override XElement ToXml()
        {
            return new XElement(NsTLS + "starttls", ForceSSL ? new XElement(NsTLS + "required") : null);
        }

        public override void FromXml(XElement element)
        {
            ForceSSL = element.Element(NsTLS + "required") != null;
        }
    }

    /// <summary>
    /// proceed: the TLS handshake starts after it.
    /// </summary>
    public class MessageTLSProceed : Message
    {
        public override XElement ToXml()
        {
            return new XElement(NsTLS + "proceed");
        }
    }

    /// <summary>
    /// failure (TLS namespace).
    /// </summary>
    public class MessageTLSFailure : Message
    {
        public override XElement ToXml()
        {
            return new XElement(NsTLS + "failure");
        }
    }
}
