/*
 * Declares the category names and, for each category, its type names as enums. Their XmlEnum
 * attributes set the exact lowercase text that XmlSerializer writes and reads. Category lists the
 * top-level values, and each CategoryX enum holds the types for the Category member named in its
 * summary. The C# member names only set the spelling in code.
 */
using System;
using System.Xml.Serialization;

namespace XMPPLib.messages.Enums
{
    /// <summary>
    /// client switch category
    /// </summary>
    [XmlType]
    public enum Category
    {
        /// <summary>
        /// XmlSerializer writes Account as account and reads account back; any text not listed in
        /// the enum makes deserialization throw InvalidOperationException.
        /// </summary>
        [XmlEnum(Name = "account")]
        Account,
        [XmlEnum(Name = "auth")]
        Auth,
        [XmlEnum(Name = "automation")]
        Automation,
        [XmlEnum(Name = "client")]
        Client,
        [XmlEnum(Name = "collaboration")]
        Collaboration,
        [XmlEnum(Name = "component")]
        Component,
        [XmlEnum(Name = "conference")]
        Conference,
        [XmlEnum(Name = "directory")]
        Directory,
        [XmlEnum(Name = "gateway")]
        Gateway,
        [XmlEnum(Name = "headline")]
        Headline,
        [XmlEnum(Name = "hierarchy")]
        Hierarchy,
        [XmlEnum(Name = "proxy")]
        Proxy,
        [XmlEnum(Name = "pubsub")]
        PubSub,
        [XmlEnum(Name = "server")]
        Server,
        /// <summary>
        /// Members take values from 0 in declaration order, so Store is 14. Reordering changes the
        /// numbers but not the XML text.
        /// </summary>
        [XmlEnum(Name = "store")]
        Store,
    }

    /// <summary>
    /// <see cref="Category.Account"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryAccount
    {
        /// <summary>
        /// Each type enum is a separate type, so the same text may occur in several of them without
        /// clashing.
        /// </summary>
        [XmlEnum(Name = "admin")]
        Admin,
        [XmlEnum(Name = "anonymous")]
        Anonymous,
        [XmlEnum(Name = "registered")]
        Registered,
    }

    /// <summary>
    /// <see cref="Category.Auth"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryAuth
    {
        /// <summary>
        /// Values are lowercased in XML, so LDAP and NTLM serialize as ldap and ntlm.
        /// </summary>
        [XmlEnum(Name = "cert")]
        Cert,
        [XmlEnum(Name = "generic")]
        Generic,
        [XmlEnum(Name = "ldap")]
        LDAP,
        [XmlEnum(Name = "ntlm")]
        NTLM,
        [XmlEnum(Name = "pam")]
        PAM,
        [XmlEnum(Name = "radius")]
        Radius,
    }

    /// <summary>
    /// <see cref="Category.Automation"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryAutomation
    {
        /// <summary>
        /// on-demand administration (XEP-0050)
        /// </summary>
        [XmlEnum(Name = "command-list")]
        CommandList,
        /// on-demand administration (XEP-0050)
        [XmlEnum(Name = "command-node")]
        CommandNode,
        /// XmlRpc (XEP-0009)
        [XmlEnum(Name = "rpc")]
        RPC,
        /// <summary>
        /// SOAP serializes as soap, next to rpc for RPC.
        /// </summary>
        [XmlEnum(Name = "soap")]
        SOAP,
        /// Translators (XEP-0030)
        [XmlEnum(Name = "translation")]
        Translation,
    }

    /// <summary>
    /// <see cref="Category.Client"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryClient
    {
        /// <summary>
        /// The XML names from bot to web are in alphabetical order.
        /// </summary>
        [XmlEnum(Name = "bot")]
        Bot,
        [XmlEnum(Name = "console")]
        Console,
        [XmlEnum(Name = "game")]
        Game,
        [XmlEnum(Name = "handheld")]
        Handheld,
        [XmlEnum(Name = "pc")]
        PC,
        [XmlEnum(Name = "phone")]
        Phone,
        [XmlEnum(Name = "sms")]
        SMS,
        [XmlEnum(Name = "web")]
        Web,
    }

    /// <summary>
    /// <see cref="Category.Collaboration"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryCollaboration
    {
        /// <summary>
        /// Collaboration has a single type, so whiteboard is its only valid value.
        /// </summary>
        [XmlEnum(Name = "whiteboard")]
        Whiteboard,
    }

    /// <summary>
    /// <see cref="Category.Component"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryComponent
    {
        [XmlEnum(Name = "archive")]
        Archive,
        /// <summary>
        /// C2S and S2S keep their digit in XML as c2s and s2s.
        /// </summary>
        [XmlEnum(Name = "c2s")]
        C2S,
        [XmlEnum(Name = "generic")]
        Generic,
        [XmlEnum(Name = "load")]
        Load,
        [XmlEnum(Name = "log")]
        Log,
        [XmlEnum(Name = "presence")]
        Presence,
        [XmlEnum(Name = "router")]
        Router,
        [XmlEnum(Name = "s2s")]
        S2S,
        [XmlEnum(Name = "sm")]
        SM,
        [XmlEnum(Name = "stats")]
        Stats,
    }

    /// <summary>
    /// <see cref="Category.Conference"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryConference
    {
        /// <summary>
        /// CategoryConference.IRC and CategoryGateway.IRC both write irc but are distinct members
        /// of different enums.
        /// </summary>
        [XmlEnum(Name = "irc")]
        IRC,
        [XmlEnum(Name = "text")]
        Text,
    }

    /// <summary>
    /// <see cref="Category.Directory"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryDirectory
    {
        [XmlEnum(Name = "chatroom")]
        Chatroom,
        [XmlEnum(Name = "group")]
        Group,
        [XmlEnum(Name = "user")]
        User,
        [XmlEnum(Name = "waitinglist")]
        WaitingList,
    }

    /// <summary>
    /// <see cref="Category.Gateway"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryGateway
    {
        /// <summary>
        /// The C# names drop hyphens that the XML keeps, as in GaduGadu for gadu-gadu and HttpWS
        /// for http-ws.
        /// </summary>
        [XmlEnum(Name = "aim")]
        AIM,
        [XmlEnum(Name = "facebook")]
        Facebook,
        [XmlEnum(Name = "gadu-gadu")]
        GaduGadu,
        [XmlEnum(Name = "http-ws")]
        HttpWS,
        [XmlEnum(Name = "icq")]
        ICQ,
        [XmlEnum(Name = "irc")]
        IRC,
        [XmlEnum(Name = "lcs")]
        LCS,
        [XmlEnum(Name = "mrim")]
        MRim,
        [XmlEnum(Name = "msn")]
        MSN,
        [XmlEnum(Name = "myspaceim")]
        MySpaceIM,
        [XmlEnum(Name = "ocs")]
        OCS,
        [XmlEnum(Name = "qq")]
        QQ,
        [XmlEnum(Name = "sametime")]
        Sametime,
        [XmlEnum(Name = "simple")]
        Simple,
        [XmlEnum(Name = "skype")]
        Skype,
        [XmlEnum(Name = "sms")]
        SMS,
        [XmlEnum(Name = "smtp")]
        SMTP,
        [XmlEnum(Name = "tlen")]
        TLen,
        [XmlEnum(Name = "xfire")]
        XFire,
        [XmlEnum(Name = "xmpp")]
        XMPP,
        [XmlEnum(Name = "yahoo")]
        Yahoo,
    }

    /// <summary>
    /// <see cref="Category.Headline"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryHeadline
    {
        /// <summary>
        /// NewMail is written as the single word newmail.
        /// </summary>
        [XmlEnum(Name = "newmail")]
        NewMail,
        [XmlEnum(Name = "rss")]
        RSS,
        [XmlEnum(Name = "weather")]
        Weather,
    }

    /// <summary>
    /// <see cref="Category.Hierarchy"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryHierarchy
    {
        /// <summary>
        /// leaf also appears in CategoryPubSub; the two members belong to different types and
        /// cannot be assigned to each other in C#.
        /// </summary>
        [XmlEnum(Name = "branch")]
        Branch,
        [XmlEnum(Name = "leaf")]
        Leaf,
    }

    /// <summary>
    /// <see cref="Category.Proxy"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryProxy
    {
        /// <summary>
        /// Proxy has only one type, bytestreams.
        /// </summary>
        [XmlEnum(Name = "bytestreams")]
        Bytestreams,
    }

    /// <summary>
    /// <see cref="Category.PubSub"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryPubSub
    {
        [XmlEnum(Name = "collection")]
        Collection,
        [XmlEnum(Name = "leaf")]
        Leaf,
        /// <summary>
        /// Pep serializes as pep.
        /// </summary>
        [XmlEnum(Name = "pep")]
        Pep,

        /// <summary>
        /// general publish-subscribe service
        /// </summary>
        [XmlEnum(Name = "service")]
        Service,
    }

    /// <summary>
    /// <see cref="Category.Server"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryServer
    {
        /// <summary>
        /// Server has a single type, im.
        /// </summary>
        [XmlEnum(Name = "im")]
        IM,
    }

    /// <summary>
    /// <see cref="Category.Store"/> switch types
    /// </summary>
    [XmlType]
    public enum CategoryStore
    {
        [XmlEnum(Name = "berkeley")]
        Berkeley,
        [XmlEnum(Name = "file")]
        File,
        /// <summary>
        /// generic also appears in CategoryAuth and CategoryComponent, as separate members.
        /// </summary>
        [XmlEnum(Name = "generic")]
        Generic,
        [XmlEnum(Name = "ldap")]
        LDAP,
        /// <summary>
        /// MySQL and Postgres are written as mysql and postgres, lowercase like every other value
        /// here.
        /// </summary>
        [XmlEnum(Name = "mysql")]
        MySQL,
        [XmlEnum(Name = "oracle")]
        Oracle,
        [XmlEnum(Name = "postgres")]
        Postgres,
    }
}
