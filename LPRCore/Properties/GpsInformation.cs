/*
 * Holds one GPS fix for XML serialization: Position and Velocity are written as elements and left
 * out when null, and the time goes through the XMLTimeStamp string because DateTimeOffset is not
 * serialized directly.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// A GPS fix: position, time and, if known, velocity.
    /// </summary>
    public class GpsInformation
    {
        [XmlElement("Position", IsNullable = false)]
        public GpsCoordinates Position { get; set; }

        private DateTimeOffset iTimeStamp;
        [XmlIgnore]
        public DateTimeOffset TimeStamp
        {
            get { return iTimeStamp; }
            set { iTimeStamp = value; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement("TimeStamp")]
        public string XMLTimeStamp
        {
            // The round-trip "o" format keeps the offset and the fractional seconds, so a time at
            // +02:00 comes back as +02:00 after a save and reload.
            get { return iTimeStamp.ToString("o"); }
            // Text that is not a date makes Parse throw FormatException, and the whole
            // deserialization fails.
            set { iTimeStamp = DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
        }

        [XmlElement("Velocity", IsNullable = false)]
        public VelocityInformation Velocity { get; set; }
    }
}
