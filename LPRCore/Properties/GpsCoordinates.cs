/*
 * Holds a GPS position and clamps latitude and longitude when they are assigned. It serializes the
 * position as XML attributes. Positions compare by their coordinates alone: equality and hashing
 * ignore ErrorRadius, while Identical also checks it. Clone copies all three values.
 */
using System;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    [Serializable]
    [XmlRoot(ElementName="gpsposition", Namespace="valnovel:lprcore")]
    public class GpsCoordinates : ICloneable
    {
        private double iLatitude;
        [XmlAttribute(AttributeName = "lat")]
        public double Latitude
        {
            get { return iLatitude; }
            // Out-of-range values are clamped, not rejected, so 95 becomes 90 and -100 becomes
            // -90.
            set { iLatitude = Math.Min(Math.Max(value, -90), 90); }
        }

        private double iLongitude;
        [XmlAttribute(AttributeName = "long")]
        public double Longitude
        {
            get { return iLongitude; }
            // Clamped to the range -180 to 180, so 200 is stored as 180, with no wrap-around.
            set { iLongitude = Math.Min(Math.Max(value, -180), 180); }
        }

        [XmlAttribute(AttributeName = "errorradius")]
        public float ErrorRadius { get; set; }

        public virtual object Clone()
        {
            return new GpsCoordinates
                   {
                       Latitude = Latitude,
                       Longitude = Longitude,
                       ErrorRadius = ErrorRadius
                   };
        }

        public static bool operator ==(GpsCoordinates a, GpsCoordinates b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
                return true;

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
                return false;

            // This is an exact double comparison, so positions that differ by any rounding error
            // are unequal.
            if (a.Latitude != b.Latitude)
                return false;

            if (a.Longitude != b.Longitude)
                return false;

            return true;
        }

        public static bool operator !=(GpsCoordinates a, GpsCoordinates b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as GpsCoordinates;
        }

        public override int GetHashCode()
        {
            // Uses only the two fields that == compares, so equal objects get equal hashes.
            return Latitude.GetHashCode() ^ Longitude.GetHashCode();
        }

        public bool Identical(object obj)
        {
            // Equals already fails for a null or non-GpsCoordinates obj, so the ErrorRadius check
            // runs only on a real instance.
            return Equals(obj) && ErrorRadius == (obj as GpsCoordinates)?.ErrorRadius;
        }

        public override string ToString()
        {
            return Latitude + "°, " + Longitude + "° ±" + ErrorRadius + " meters";
        }
    }
}
