using System;
using System.Collections.Generic;
using System.Xml.Linq;
using XMPPLib.messages;

namespace XMPPLib
{
    /// <summary>
    /// Maps the name and namespace of a top-level stream element to the Message class that
    /// XMPPStream.Read creates for it.
    /// </summary>
    public class XMPPTypes : ICloneable
    {
        private Dictionary<XName, Type> iTypes = new Dictionary<XName, Type>();

        /// <summary>
        /// Maps the element to a Message subclass, replacing an earlier mapping of it.
        /// </summary>
        public void Add(XName element, Type messagetype)
        {
            iTypes[element] = messagetype;
        }

        /// <summary>
        /// The class mapped to the element, or Message itself when none is.
        /// </summary>
        public Type GetMessageType(XName element)
        {
            Type messagetype;
            return iTypes.TryGetValue(element, out messagetype) ? messagetype : typeof(Message);
        }

        public object Clone()
        {
            return new XMPPTypes() { iTypes = new Dictionary<XName, Type>(iTypes) };
        }
    }
}
