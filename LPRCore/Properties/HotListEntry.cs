using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
    /// <summary>
    /// This class represents an object that is ready to be serialized to or from XML.
    /// This is used for a HotList Entry.
    /// </summary>
    [XmlRoot("entry", Namespace = "valnovel:lprcore")]
    public class HotListEntry : IDableObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Overrides the base class.  Specifies that this element is a HotListEntry
        /// </summary>
        public override string EventType
        {
            get
            {
                // Same name as the XmlRoot element of this class.
                return "entry";
            }
        }

        /// <summary>
        /// GUID that was the ID of the list that this Entry belongs to.
        /// </summary>
        [Category("Attributes"), Description("The list that this entry belongs to.")]
        [XmlAttribute(AttributeName = "ListId")]
        public Guid ListId
        {
            get { return iListId; }
            set { SetAndNotify("ListId", ref iListId, value); }
        }

        /// <summary>
        /// An entry belongs to no list until ListId is set, and Guid.Empty assigned here raises no
        /// change event.
        /// </summary>
        private Guid iListId = Guid.Empty;

        /// <summary>
        /// Integer that was the ID of the Status of this Entry
        /// </summary>
        [Category("Attributes"), Description("An integer that indicates this Hot List's type ( Normal, White List )")]
        [XmlAttribute("ListTypeId"), DefaultValue(0)]
        public int ListTypeId
        {
            get { return iListTypeId; }
            set { SetAndNotify("ListTypeId", ref iListTypeId, value); }
        }

        private int iListTypeId;

        /// <summary>
        /// String Value that was the abbreviation of the country where this plate was
        /// registered
        /// </summary>
        [Category("License Plate"), Description("The ID of the country where the vehicle is registered.")]
        [XmlElement("CountryId", IsNullable = false)]
        public string CountryId
        {
            get { return iCountryId; }
            set { SetAndNotify("CountryId", ref iCountryId, value); }
        }

        private string iCountryId;

        /// <summary>
        /// String value that was the abbreviation of the state in the Country where
        /// this plate was registered.
        /// </summary>
        [Category("License Plate"), Description("The ID of the state or province within the country where the vehicle is registered.")]
        [XmlElement("LocaleCode", IsNullable = false)]
        public string LocaleCode
        {
            get { return iLocaleCode; }
            set { SetAndNotify("LocaleCode", ref iLocaleCode, value); }
        }

        private string iLocaleCode;

        /// <summary>
        /// String value of the Plate
        /// </summary>
        [Category("License Plate"), Description("The vehicle's license plate number.")]
        [XmlElement("Plate", IsNullable = false)]
        public string Plate
        {
            get { return iPlate; }
            set { SetAndNotify("Plate", ref iPlate, value); }
        }

        /// <summary>
        /// Starts as an empty string. Because IsNullable is false, a null plate is omitted from the
        /// XML rather than written as nil.
        /// </summary>
        private string iPlate = String.Empty;

        /// <summary>
        /// Optional: hashed combination of country, state, and plate.
        /// 
        /// If this value is filled in, then the country, state, and plate
        /// should be null.
        /// </summary>
        [Category("License Plate"), Description("The hashed combination of country, state, and plate.  If country, state, and plate are specified, this should be null.  If this is specified, country, state, and plate should be null.")]
        [XmlElement("HashedPlate")]
        public Guid? HashedPlate
        {
            get { return iHashedPlate; }
            set { SetAndNotify("HashedPlate", ref iHashedPlate, value); }
        }

        /// <summary>
        /// Follows the XmlSerializer "Specified" convention: the HashedPlate element is written
        /// only when a value is present. Having no setter, it is not changed by reading.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlIgnore]
        public bool HashedPlateSpecified
        {
            get
            {
                return iHashedPlate.HasValue;
            }
        }

        private Guid? iHashedPlate;

        /// <summary>
        /// Integer value of the ArlamClass 
        /// </summary>
        [Category("Alarm Information"), Description("The Alarm Class ID, indicating the reason that the vehicle is on the Hot List.")]
        [XmlElement("AlarmClassId2")]
        public int AlarmClassId
        {
            get { return iAlarmClassId; }
            set { SetAndNotify("AlarmClassId", ref iAlarmClassId, value); }
        }

        /// <summary>
        /// Legacy element kept for older readers. The getter writes the class only when it is 37 or
        /// below, so a class of 50 appears here as 0 and in full only under AlarmClassId2. A class
        /// of 12 appears as 12 in both.
        /// </summary>
        [XmlElement("AlarmClassId")]
        public int AlarmClassId_obsolete
        {
            get
            {
                // Values above 37 are written as 0 rather than as a number older readers may not
                // know.
                return AlarmClassId <= 37 ? AlarmClassId : 0;
            }

            set
            {
                // A class above 37 that is already held is never replaced from this element.
                // Whichever of the two elements is read first, a stored 50 survives a legacy value
                // of 0.
                this.AlarmClassId = (this.AlarmClassId > 37 ? this.AlarmClassId : value);
            }
        }

        private int iAlarmClassId;

        /// <summary>
        /// Optional DateTimeOffset thaat represents the starting date that this Hot List Entry is valid
        /// If this is specified, it is assumed that this vehicle is only valid for Hot List HIts after this
        /// date, and not before.
        /// </summary>
        [Category("Valid Range"), Description("The date and time on which the warrant represented by this HotListEntry becomes valid.  Any Reads of this plate do not become an Alarm until after this date.")]
        [XmlIgnore]
        public DateTimeOffset? BeginDate
        {
            get { return iBeginDate; }
            set { SetAndNotify("BeginDate", ref iBeginDate, value); }
        }

        /// <summary>
        /// Controls whether XMLBeginDate is emitted, so an entry without a begin date has no
        /// BeginDate element.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlIgnore]
        public bool XMLBeginDateSpecified
        {
            get
            {
                return iBeginDate.HasValue;
            }
        }

        private DateTimeOffset? iBeginDate;

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "BeginDate", IsNullable = false)]
        public String XMLBeginDate
        {
            get
            {
                // The "o" round-trip format keeps the offset and full tick precision, so reading
                // it back gives the same instant and offset.
                if (iBeginDate.HasValue)
                    return iBeginDate.Value.ToString("o");
                else
                    return null;
            }

            set
            {
                // A missing or empty element clears the date. Text that is not a valid date throws
                // FormatException.
                if (!string.IsNullOrEmpty(value))
                    this.BeginDate = DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                else
                    this.BeginDate = null;
            }
        }

        /// <summary>
        /// Optional DateTimeOffset that represents the date on which this Hot List Entry ends
        /// If this is not null, it is the date on which this entry expires and should no
        /// longer throw alarms on the Hot List
        /// </summary>
        [Category("Valid Range"), Description("The date and time on which the warrant represented by this HotListEntry expires.  Any Reads of this plate do not become an Alarm after this date.")]
        [XmlIgnore]
        public DateTimeOffset? EndDate
        {
            get { return iEndDate; }
            set { SetAndNotify("EndDate", ref iEndDate, value); }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlIgnore]
        public bool XMLEndDateSpecified
        {
            get
            {
                return iEndDate.HasValue;
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "EndDate", IsNullable = false)]
        public String XMLEndDate
        {
            get
            {
                if (iEndDate.HasValue)
                    return iEndDate.Value.ToString("o");
                else
                    return null;
            }

            set
            {
                if (!string.IsNullOrEmpty(value))
                    this.EndDate = DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                else
                    this.EndDate = null;
            }
        }

        private DateTimeOffset? iEndDate;

        /// <summary>
        /// This is the read ID that tripped this dynamic hotlist item.
        /// </summary>
        [Category("Attributes"), Description("The read ID that tripped created this dynamic hotlist entry.")]
        [XmlElement(ElementName = "ReadID")]
        public Guid ReadID
        {
            get;
            set;
        }

        [XmlIgnore]
        public bool ReadIDSpecified
        {
            // Guid.Empty is treated as no read, so the ReadID element is left out.
            get { return this.ReadID != Guid.Empty; }
        }

        /// <summary>
        /// ID of the plate class from the PlateClasses Lookup table.
        /// </summary>
        [Category("License Plate"), Description("The ID of the vehicle's plate class in the PlateClasses lookup table.  Indicates things like Passenger, Commercial, etc.")]
        [XmlElement("PlateClassId")]
        public int? PlateClassId
        {
            get { return iPlateClassId; }
            set { SetAndNotify("PlateClassId", ref iPlateClassId, value); }
        }

        /// <summary>
        /// The PlateClassId element is written only when a class is set.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlIgnore]
        public bool PlateClassIdSpecified
        {
            get
            {
                return this.PlateClassId.HasValue;
            }
        }

        private int? iPlateClassId;

        /// <summary>
        /// String value of notes added by the user entering this hot list item.
        /// </summary>
        [Category("Additional Information"), Description("Any notes that the person who created this HotListEntry decided to enter about the vehicle or its driver.")]
        [XmlElement("Notes", IsNullable = false)]
        public string Notes
        {
            get { return iNotes; }
            set { SetAndNotify("Notes", ref iNotes, value); }
        }

        private string iNotes;

        /// <summary>
        /// String Value of a note from a police officer who spotted this vehicle
        /// </summary>
        [Category("Additional Information"), Description("Any notes that a police officer who spotted this vehicle decided to enter about the vehicle or its driver.")]
        [XmlElement("OfficerNotes", IsNullable = false)]
        public string OfficerNotes
        {
            get { return iOfficerNotes; }
            set { SetAndNotify("OfficerNotes", ref iOfficerNotes, value); }
        }

        private string iOfficerNotes;

        /// <summary>
        /// DateTimeOffset of the date that this entry was created.
        /// </summary>
        [Category("Additional Information"), Description("The date that this entry was created.")]
        [XmlIgnore]
        public DateTimeOffset CreateDate
        {
            get { return iCreateDate; }
            set { SetAndNotify("CreateDate", ref iCreateDate, value); }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "CreateDate", IsNullable = false)]
        public String XMLCreateDate
        {
            get
            {
                // Always written, even when CreateDate was never set, in which case it holds
                // DateTimeOffset's default value.
                return this.CreateDate.ToString("o");
            }
            set
            {
                // No empty check here, unlike the optional dates. An empty or malformed CreateDate
                // element makes parsing throw.
                this.CreateDate = DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
        }

        private DateTimeOffset iCreateDate;

        /// <summary>
        /// VehicleInformation regarding the Vehicle represented by this plate.
        /// </summary>
        [Category("Attributes"), Description("The information about the vehicle this plate is registered to.")]
        [XmlElement(ElementName = "vehicleinformation", IsNullable = false)]
        public VehicleInformation VehicleInformation
        {
            get { return iVehicleInformation; }
            // Unlike the other properties, this setter raises no PropertyChanged event.
            set { iVehicleInformation = value; }
        }

        VehicleInformation iVehicleInformation;

        /// <summary>
        /// Returns a checksum of this object.
        /// </summary>
        [XmlIgnore]
        public Guid InstanceID
        {
            get
            {
                // Declared without override, so this hides the base InstanceID, which is fed in as
                // the first bytes. ListId, ListTypeId, ReadID and VehicleInformation are left out,
                // so changing them leaves the checksum as it was. A null string and an empty
                // string give the same bytes, and an absent optional value adds no bytes at all.
                // Dates enter as UtcTicks, so the same instant under different offsets gives the
                // same checksum.
                return IDableObject.Checksum(new IEnumerable<byte>[] {
                    base.InstanceID.ToByteArray(),
                    Encoding.UTF8.GetBytes(CountryId ?? String.Empty),
                    Encoding.UTF8.GetBytes(LocaleCode ?? String.Empty),
                    Encoding.UTF8.GetBytes(Plate ?? String.Empty),
                    HashedPlate.HasValue ? HashedPlate.Value.ToByteArray() : Enumerable.Empty<byte>(),
                    BitConverter.GetBytes(AlarmClassId),
                    BeginDate.HasValue ? BitConverter.GetBytes(BeginDate.Value.UtcTicks) : Enumerable.Empty<byte>(),
                    EndDate.HasValue ? BitConverter.GetBytes(EndDate.Value.UtcTicks) : Enumerable.Empty<byte>(),
                    PlateClassId.HasValue ? BitConverter.GetBytes(PlateClassId.Value) : Enumerable.Empty<byte>(),
                    Encoding.UTF8.GetBytes(Notes ?? String.Empty),
                    Encoding.UTF8.GetBytes(OfficerNotes ?? String.Empty),
                    BitConverter.GetBytes(CreateDate.UtcTicks),
                }.SelectMany(b => b));
            }
            // XmlSerializer writes only properties it can set, so without this no-op setter the
            // version-2 "instance" attribute would never be written. Reading it changes nothing.
            set { }
        }

        public override void GetStructure(System.Xml.Serialization.XmlAttributeOverrides overrides, int versionnumber)
        {
            // Only version 2 changes the layout. Any other version number leaves the overrides
            // untouched.
            if (versionnumber == 2)
            {
                // In version 2 the checksum is written as an "instance" attribute on the entry.
                XmlAttributes instance = new XmlAttributes();
                instance.XmlAttribute = new XmlAttributeAttribute("instance");
                overrides.Add(typeof(HotListEntry), "InstanceID", instance);

                // In version 2 the AlarmClassId2 element is dropped, so only the legacy element
                // carries the class, and classes above 37 go out as 0.
                XmlAttributes alarm = new XmlAttributes();
                alarm.XmlIgnore = true;
                overrides.Add(typeof(HotListEntry), "AlarmClassId", alarm);

                return;
            }
        }


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChangedEvent(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the new value differs. Null to null raises
        /// nothing. The event fires after the field is set, so handlers read the new value.
        /// </summary>
        protected virtual void SetAndNotify<T>(String propertyName, ref T variable, T value)
        {
            bool changed = false;
            if (variable == null)
            {
                changed = value != null;
            }
            else
            {
                // Equality is decided by the stored value's Equals, not by reference.
                changed = !variable.Equals(value);
            }

            if (changed)
            {
                variable = value;
                RaisePropertyChangedEvent(propertyName);
            }
        }

        #endregion

        #region object Members 

        public override string ToString()
        {
            return String.Format("Hot List Entry ID: {0} Country: {1}, State: {2}, Plate: {3}", this.ID, this.CountryId, this.LocaleCode, this.Plate);
        }

        #endregion
    }
}
