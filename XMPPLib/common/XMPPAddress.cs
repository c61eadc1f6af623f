using System;

namespace XMPPLib.common
{
    /// <summary>
    /// An XMPP address (JID) user@server/resource, where only the server part is required. Two
    /// addresses are equal when their texts are; a string converts to an address and back.
    /// </summary>
    public class XMPPAddress : ICloneable
    {
        public string User { get; set; }
        public string Server { get; set; }
        public string Resource { get; set; }

        public XMPPAddress(string user, string server, string resource)
        {
            User = user;
            Server = server;
            Resource = resource;
        }

        /// <summary>
        /// Parses user@server/resource: the resource follows the first '/', the user precedes an
        /// '@' before it.
        /// </summary>
        public XMPPAddress(string address)
        {
            int slash = address.IndexOf('/');
            if (slash >= 0)
            {
                Resource = address.Substring(slash + 1);
                address = address.Substring(0, slash);
            }
            int at = address.IndexOf('@');
            if (at >= 0)
            {
                User = address.Substring(0, at);
                address = address.Substring(at + 1);
            }
            Server = address;
        }

        /// <summary>
        /// The address without its resource (user@server).
        /// </summary>
        public XMPPAddress BaseAddress
        {
            get { return new XMPPAddress(User, Server, null); }
        }

        public object Clone()
        {
            return new XMPPAddress(User, Server, Resource);
        }

        public override string ToString()
        {
            return (User != null ? User + "@" : "") + Server + (Resource != null ? "/" + Resource : "");
        }

        public override bool Equals(object obj)
        {
            return obj is XMPPAddress && obj.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public static bool operator ==(XMPPAddress a, XMPPAddress b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(XMPPAddress a, XMPPAddress b)
        {
            return !(a == b);
        }

        public static implicit operator string(XMPPAddress address)
        {
            return ReferenceEquals(address, null) ? null : address.ToString();
        }

        public static implicit operator XMPPAddress(string address)
        {
            return address == null ? null : new XMPPAddress(address);
        }
    }
}
