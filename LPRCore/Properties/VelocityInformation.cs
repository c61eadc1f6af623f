using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// A velocity split into its north and east parts.
    /// </summary>
    public class VelocityInformation
    {
        [XmlAttribute("north")]
        public float NorthVelocity { get; set; }

        [XmlAttribute("east")]
        public float EastVelocity { get; set; }
    }
}
