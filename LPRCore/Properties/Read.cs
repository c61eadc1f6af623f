using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// A plate read by a camera, saved as a "read" element: the plate image with its text, time,
    /// place and overview images.
    /// </summary>
    [XmlRoot("read", Namespace = "valnovel:lprcore")]
    public class Read : Snapshot, ISiteIDable
    {
        /// <summary>
        /// Handles a read.
        /// </summary>
        public delegate void OnRead(Read read);

        /// <summary>
        /// A rectangle in image pixels.
        /// </summary>
        public struct CustomRectangle
        {
            public CustomRectangle(int x, int y, int width, int height)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }

            [XmlAttribute("x")]
            public int X;
            [XmlAttribute("y")]
            public int Y;
            [XmlAttribute("width")]
            public int Width;
            [XmlAttribute("height")]
            public int Height;
        }

        public override string EventType
        {
            get { return "read"; }
        }

        private Guid iSiteId;
        /// <summary>
        /// The site of the read; Guid.Empty means none and leaves the "site" attribute out.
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
        /// The domain of the read; -1 means none and leaves the "domain" attribute out.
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

        private string iPlate;
        [XmlElement("Plate", IsNullable = false)]
        public string Plate
        {
            get { return iPlate; }
            set { iPlate = value; }
        }

        private string iState;
        /// <summary>
        /// The state or province of the plate.
        /// </summary>
        [XmlElement("State", IsNullable = false)]
        public string State
        {
            get { return iState; }
            set { iState = value; }
        }

        private string iCamera;
        /// <summary>
        /// The name of the camera that took the read.
        /// </summary>
        [XmlElement("Camera", IsNullable = false)]
        public string Camera
        {
            get { return iCamera; }
            set { iCamera = value; }
        }

        private Guid iCameraSiteId;
        /// <summary>
        /// The site ID of the camera; Guid.Empty means none and leaves the element out.
        /// </summary>
        [XmlElement("CameraSiteId")]
        public Guid CameraSiteId
        {
            get { return iCameraSiteId; }
            set { iCameraSiteId = value; }
        }

        [XmlIgnore]
        public bool CameraSiteIdSpecified
        {
            get { return iCameraSiteId != Guid.Empty; }
        }

        private DateTimeOffset iTimeStamp;
        /// <summary>
        /// When the read was taken.
        /// </summary>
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
            get { return iTimeStamp.ToString("o"); }
            set { iTimeStamp = DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
        }

        private int iConfidence;
        /// <summary>
        /// The confidence of the plate text.
        /// </summary>
        [XmlElement("Confidence")]
        public int Confidence
        {
            get { return iConfidence; }
            set { iConfidence = value; }
        }

        private float? iSpeed;
        /// <summary>
        /// The speed of the vehicle, if measured.
        /// </summary>
        [XmlElement("Speed")]
        public float? Speed
        {
            get { return iSpeed; }
            set { iSpeed = value; }
        }

        [XmlIgnore]
        public bool SpeedSpecified
        {
            get { return iSpeed.HasValue; }
        }

        private CustomRectangle iPlateLocation;
        /// <summary>
        /// Where the plate is in the plate image.
        /// </summary>
        [XmlElement("PlateLocation")]
        public CustomRectangle PlateLocation
        {
            get { return iPlateLocation; }
            set { iPlateLocation = value; }
        }

        private Snapshot[] iOverviewImages;
        /// <summary>
        /// The overview images taken with the read.
        /// </summary>
        [XmlArray("OverviewImages", IsNullable = false)]
        [XmlArrayItem("snapshot")]
        public Snapshot[] OverviewImages
        {
            get { return iOverviewImages; }
            set { iOverviewImages = value; }
        }

        private GpsInformation iGPSInformation;
        /// <summary>
        /// Where the read was taken, if known.
        /// </summary>
        [XmlElement("GPSInformation", IsNullable = false)]
        public GpsInformation GPSInformation
        {
            get { return iGPSInformation; }
            set { iGPSInformation = value; }
        }
    }
}
