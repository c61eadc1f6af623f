using System;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// An image taken by a camera, saved as a "snapshot" element.
    /// </summary>
    [XmlRoot("snapshot", Namespace = "valnovel:lprcore")]
    public class Snapshot : IDableObject
    {
        public Snapshot()
        {
        }

        public Snapshot(byte[] ImageData)
        {
            this.ImageData = ImageData;
        }

        public override string EventType
        {
            get { return "snapshot"; }
        }

        private byte[] iImageData;
        /// <summary>
        /// The image bytes, written as base64.
        /// </summary>
        [XmlElement("ImageData", IsNullable = false)]
        public byte[] ImageData
        {
            get { return iImageData; }
            set { iImageData = value; }
        }

        private string iClass;
        /// <summary>
        /// The class the camera gave this image; passed on with the trigger.
        /// </summary>
        [XmlElement("Class", IsNullable = false)]
        public string Class
        {
            get { return iClass; }
            set { iClass = value; }
        }
    }
}
