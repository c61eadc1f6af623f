using System;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// A site, saved as a "site" element. A site of type 3 is a camera under its parent site.
    /// </summary>
    [XmlRoot("site", Namespace = "valnovel:lprcore")]
    public class Site : IDableObject
    {
        public override string EventType
        {
            get { return "site"; }
        }

        private int iDomainId = -1;
        /// <summary>
        /// The domain of the site; -1 means none and leaves the "domain" attribute out.
        /// </summary>
        [XmlAttribute("domain")]
        public int DomainId
        {
            get { return iDomainId; }
            set { iDomainId = value; }
        }

        [XmlIgnore]
        public bool DomainIdSpecified
        {
            get { return DomainId != -1; }
        }

        private string iSiteName;
        [XmlElement("SiteName", IsNullable = false)]
        public string SiteName
        {
            get { return iSiteName; }
            set { iSiteName = value; }
        }

        private int iSiteTypeId;
        [XmlElement("SiteTypeId")]
        public int SiteTypeId
        {
            get { return iSiteTypeId; }
            set { iSiteTypeId = value; }
        }

        private Guid? iParentId;
        /// <summary>
        /// The site this one belongs to, if any.
        /// </summary>
        [XmlElement("ParentId")]
        public Guid? ParentId
        {
            get { return iParentId; }
            set { iParentId = value; }
        }

        [XmlIgnore]
        public bool ParentIdSpecified
        {
            get { return iParentId.HasValue; }
        }
    }
}
