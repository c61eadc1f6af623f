using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// Base of every object that carries an ID and is written to XML under its EventType.
    /// </summary>
    public abstract class IDableObject : ICloneable
    {
        /// <summary>
        /// The element name of this object's XML root.
        /// </summary>
        [XmlIgnore]
        public abstract string EventType { get; }

        private Guid iID = Guid.NewGuid();
        /// <summary>
        /// The unique ID of this object.
        /// </summary>
        [XmlAttribute("id")]
        public Guid ID
        {
            get { return iID; }
            set { iID = value; }
        }

        /// <summary>
        /// A checksum of the ID; subclasses add the fields they cover.
        /// </summary>
        [XmlIgnore]
        public Guid InstanceID
        {
            get { return Checksum(ID.ToByteArray()); }
        }

        /// <summary>
        /// Returns the MD5 hash of the bytes as a Guid.
        /// </summary>
        public static Guid Checksum(IEnumerable<byte> data)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(data.ToArray()));
        }

        /// <summary>
        /// Adds the XML overrides of a structure version. The base class has none.
        /// </summary>
        public virtual void GetStructure(XmlAttributeOverrides overrides, int versionnumber)
        {
        }

        private static ConcurrentDictionary<Type, XmlSerializer> serializers = new ConcurrentDictionary<Type, XmlSerializer>();

        /// <summary>
        /// Returns a deep copy, made by writing this object to XML and reading it back.
        /// </summary>
        public virtual object Clone()
        {
            XmlSerializer serializer = serializers.GetOrAdd(GetType(), t => new XmlSerializer(t));
            using (MemoryStream buffer = new MemoryStream())
            {
                serializer.Serialize(buffer, this);
                buffer.Position = 0;
                return serializer.Deserialize(buffer);
            }
        }
    }
}
