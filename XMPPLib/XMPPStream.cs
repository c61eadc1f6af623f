using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using XMPPLib.common;
using XMPPLib.messages;

namespace XMPPLib
{
    /// <summary>
    /// The XML of one XMPP connection in both directions. Reads with an XmlReader over BaseStream,
    /// one Message per top-level element below the stream root, and never reads past the element
    /// it returns, so BaseStream can be handed to TLS or compression right after. Writes each
    /// message with its own XmlWriter and flushes it.
    /// </summary>
    public class XMPPStream
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly XMPPClient iClient;
        private XmlReader iReader;
        private bool iOutStreamOpened;

        public Stream BaseStream { get; private set; }

        public XMPPStream(XMPPClient client, Stream basestream)
        {
            iClient = client;
            BaseStream = basestream;
        }

        /// <summary>
        /// Reads the peer's stream header with a new reader. Throws XmlException when it is not an
        /// XMPP stream root.
        /// </summary>
        public void InitializeInStream(out XMPPAddress to, out XMPPAddress from, out string id, out string xmllang, out string version)
        {
            iReader = XmlReader.Create(BaseStream, new XmlReaderSettings() { CloseInput = false, DtdProcessing = DtdProcessing.Prohibit });
            iReader.MoveToContent();
            if (iReader.NodeType != XmlNodeType.Element || iReader.LocalName != "stream" || iReader.NamespaceURI != Message.NsStream.NamespaceName)
                throw new XmlException("The peer did not open an XMPP stream.");
            to = iReader.GetAttribute("to");
            from = iReader.GetAttribute("from");
            id = iReader.GetAttribute("id");
            xmllang = iReader.GetAttribute("lang", XNamespace.Xml.NamespaceName);
            version = iReader.GetAttribute("version");
        }

        /// <summary>
        /// Writes this side's stream header; null attributes are left out.
        /// </summary>
        public void InitializeOutStream(XMPPAddress to, XMPPAddress from, string id, string xmllang)
        {
            WriteText("<?xml version='1.0'?><stream:stream xmlns='" + Message.NsClient.NamespaceName + "' xmlns:stream='" + Message.NsStream.NamespaceName + "' version='1.0'"
                + Attribute("to", to) + Attribute("from", from) + Attribute("id", id) + Attribute("xml:lang", xmllang) + ">");
            iOutStreamOpened = true;
        }

        /// <summary>
        /// The next element, or null once the peer has closed its stream (instreamclosed is set).
        /// </summary>
        public Message Read()
        {
            while (iReader.Read())
            {
                if (iReader.NodeType == XmlNodeType.Element)
                {
                    XElement element;
                    using (XmlReader subtree = iReader.ReadSubtree())
                        element = XElement.Load(subtree);
                    Message message = (Message)System.Activator.CreateInstance(iClient.XmppTypes.GetMessageType(element.Name));
                    message.FromXml(element);
                    return message;
                }
                if (iReader.NodeType == XmlNodeType.EndElement)
                    break;
            }
            iClient.instreamclosed.Set();
            return null;
        }

        public void Write(Message message)
        {
            var settings = new XmlWriterSettings() { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment, Encoding = Utf8, CloseOutput = false };
            using (XmlWriter writer = XmlWriter.Create(BaseStream, settings))
                message.ToXml().WriteTo(writer);
            BaseStream.Flush();
        }

        /// <summary>
        /// Sends a stream error, after a stream header of its own when none has gone out yet.
        /// </summary>
        public void WriteStreamError(MessageStreamError.StreamErrorSummarys summary)
        {
            if (!iOutStreamOpened)
                InitializeOutStream(null, iClient.LocalAddress, Message.GenerateID(), null);
            Write(new MessageStreamError() { ErrorSummary = summary });
        }

        /// <summary>
        /// Writes the stream's closing tag.
        /// </summary>
        public void WriteEndStream()
        {
            WriteText("</stream:stream>");
        }

        /// <summary>
        /// Restarts the XML in both directions on the same base stream: the next
        /// InitializeInStream reads a new header with a new reader.
        /// </summary>
        public void ResetStream()
        {
            iReader = null;
            iOutStreamOpened = false;
        }

        /// <summary>
        /// Replaces the base stream (TLS, compression) and restarts the XML.
        /// </summary>
        public void ResetStream(Stream newstream)
        {
            BaseStream = newstream;
            ResetStream();
        }

        private static string Attribute(string name, string value)
        {
            return value == null ? "" : " " + name + "='" + SecurityElement.Escape(value) + "'";
        }

        private void WriteText(string text)
        {
            byte[] data = Utf8.GetBytes(text);
            BaseStream.Write(data, 0, data.Length);
            BaseStream.Flush();
        }
    }
}
