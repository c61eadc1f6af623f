/*
 * Maps an XMPP iq stanza, and the bind element it may carry, between objects and LINQ to XML, so
 * the client can ask for resource binding and a session and read the server's answer. ToXml leaves
 * out any attribute or child whose field is null, because XElement skips null content. FromXml
 * fills the same fields back in.
 */
using System.Xml.Linq;
using XMPPLib.common;

namespace XMPPLib.messages
{
    /// <summary>
    /// iq stanza, with the resource binding or session request it carries.
    /// </summary>
    public class MessageIQ : Message
    {
        public enum IQTypes
        {
            Get,
            Set,
            Result,
            Error
        }

        /// <summary>
        /// Defaults to Set, so a new request needs no Type assigned.
        /// </summary>
        public IQTypes Type = IQTypes.Set;
        public string Id;
        public XMPPAddress To;
        public MessageBind Binding;
        /// <summary>
        /// Only null or non-null matters: any object makes ToXml write an empty session element,
        /// and FromXml stores a new object when the element is present.
        /// </summary>
        public object Session;

        public override XElement ToXml()
        {
            return new XElement(NsClient + "iq", new XAttribute("type", ToXmlName(Type)),
                Id == null ? null : new XAttribute("id", Id),
                To == null ? null : new XAttribute("to", (string)To),
                Binding?.ToXml(),
                Session == null ? null : new XElement(NsSession + "session"));
        }

        public override void FromXml(XElement element)
        {
            // IQTypes.Error is passed to FromXmlName as the fallback for a missing or unlisted
            // type.
            Type = FromXmlName((string)element.Attribute("type"), IQTypes.Error);
            Id = (string)element.Attribute("id");
            To = (string)element.Attribute("to");
            XElement bind = element.Element(NsBind + "bind");
            // With no bind child, Binding keeps whatever it held before; Session behaves the same
            // way below.
            if (bind != null)
            {
                Binding = new MessageBind();
                Binding.FromXml(bind);
            }
            if (element.Element(NsSession + "session") != null)
                Session = new object();
        }
    }

    /// <summary>
    /// bind: the resource asked for (Resouce, null lets the server choose) or the JID bound.
    /// </summary>
    public class MessageBind : Message
    {
        /// <summary>
        /// Null writes no resource element.
        /// </summary>
        public string Resouce;
        public XMPPAddress JID;

        public override XElement ToXml()
        {
            return new XElement(NsBind + "bind",
                Resouce == null ? null : new XElement(NsBind + "resource", Resouce),
                JID == null ? null : new XElement(NsBind + "jid", (string)JID));
        }

        public override void FromXml(XElement element)
        {
            // A missing child casts to null, so an absent resource or jid leaves the field null.
            Resouce = (string)element.Element(NsBind + "resource");
            JID = (string)element.Element(NsBind + "jid");
        }
    }
}
