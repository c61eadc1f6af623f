using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// An alarm raised by a read, saved as an "alarm" element that holds the read.
    /// </summary>
    [XmlRoot("alarm", Namespace = "valnovel:lprcore")]
    public class Alarm : IDableObject, ISiteIDable
    {
        public override string EventType
        {
            get { return "alarm"; }
        }

        private Guid iSiteId;
        /// <summary>
        /// The site of the alarm; Guid.Empty means none and leaves the "site" attribute out.
        /// </summary>
        [XmlAttribute("site")]
        public Guid SiteId
        {
            get { return iSiteId; }
            set { iSiteId = value; }
        }

        [XmlIgnore]
        public bool SiteIdSpecified
        {
            get { return iSiteId != Guid.Empty; }
        }

        private int iDomainId = -1;
        /// <summary>
        /// The domain of the alarm; -1 means none and leaves the "domain" attribute out.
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
            get { return iDomainId != -1; }
        }

        private Read iRead;
        /// <summary>
        /// The read that raised the alarm.
        /// </summary>
        [XmlElement("read", IsNullable = false)]
        public Read Read
        {
            get { return iRead; }
            set { iRead = value; }
        }

        private DateTimeOffset iAlarmTime;
        /// <summary>
        /// When the alarm was raised.
        /// </summary>
        [XmlIgnore]
        public DateTimeOffset AlarmTime
        {
            get { return iAlarmTime; }
            set { iAlarmTime = value; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement("AlarmTime")]
        public string XMLAlarmTime
        {
            get { return iAlarmTime.ToString("o"); }
            set { iAlarmTime = DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
        }
    }
}
