/*
 * Sets the simulated start and end time for a script and stamps each read or alarm with the
 * simulator's current simulated time. Start and stop can each be given either as an absolute
 * timestamp or as an offset from the real start. Initialize rejects a setting given both ways and
 * writes the chosen values onto the parent. Process throws EndOfStreamException once the simulated
 * clock passes the end, which ends the worker thread that called it.
 */
using LPRCore.Properties;
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace LPRCore.Simulator.Devices
{
    public class ModifierTimestamp : Modifier
    {
        /// <summary>
        /// DateTime.MinValue, DateTime.MaxValue and TimeSpan.MinValue mark a setting as unset; the
        /// Specified properties test exactly these values.
        /// </summary>
        private DateTime iStartTimeStamp = DateTime.MinValue;
        private TimeSpan iStartOffset = TimeSpan.MinValue;
        private DateTime iStopTimeStamp = DateTime.MaxValue;
        private TimeSpan iStopOffset = TimeSpan.MinValue;

        private VehicleSimulator parent;

        [Category("Simulation")]
        [Description("Starting simulation timestamp. Defaults to NOW.")]
        [XmlIgnore]
        public DateTime StartTimeStamp
        {
            get { return this.iStartTimeStamp; }
            set { iStartTimeStamp = value; }
        }
        /// <summary>
        /// Serialized form of StartTimeStamp in the round-trip "o" format. RoundtripKind on parse
        /// keeps the Kind (UTC, local or unspecified) that was written.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "StartTimeStamp")]
        public string XMLStartTimeStamp
        {
            get
            {
                return this.iStartTimeStamp.ToString("o");
            }
            set
            {
                this.iStartTimeStamp = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
        }
        [XmlIgnore]
        public Boolean XMLStartTimeStampSpecified
        {
            get { return (iStartTimeStamp != DateTime.MinValue); }
        }

        [Category("Simulation")]
        [Description("Starting simulation timestamp offset from now. Defaults to 0.")]
        [XmlIgnore]
        public TimeSpan StartOffset
        {
            get { return this.iStartOffset; }
            set { iStartOffset = value; }
        }
        /// <summary>
        /// Offsets use the TimeSpan default text form, e.g. "-1.00:00:00" for one day before the
        /// real start.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "StartOffset")]
        public string XMLStartOffset
        {
            get
            {
                return this.iStartOffset.ToString();
            }
            set
            {
                this.iStartOffset = TimeSpan.Parse(value);
            }
        }
        [XmlIgnore]
        public Boolean XMLStartOffsetSpecified
        {
            get { return (iStartOffset != TimeSpan.MinValue); }
        }

        [Category("Simulation")]
        [Description("Stop simulation timestamp. Defaults to never.")]
        [XmlIgnore]
        public DateTime StopTimeStamp
        {
            get { return this.iStopTimeStamp; }
            set { iStopTimeStamp = value; }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "StopTimeStamp")]
        public string XMLStopTimeStamp
        {
            get
            {
                return this.iStopTimeStamp.ToString("o");
            }
            set
            {
                this.iStopTimeStamp = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
        }
        [XmlIgnore]
        public Boolean XMLStopTimeStampSpecified
        {
            get { return (iStopTimeStamp != DateTime.MaxValue); }
        }

        [Category("Simulation")]
        [Description("Stop simulation timestamp offset from now. Defaults to infinite.")]
        [XmlIgnore]
        public TimeSpan StopOffset
        {
            get { return this.iStopOffset; }
            set { iStopOffset = value; }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "StopOffset")]
        public string XMLStopOffset
        {
            get
            {
                return this.iStopOffset.ToString();
            }
            set
            {
                this.iStopOffset = TimeSpan.Parse(value);
            }
        }
        [XmlIgnore]
        public Boolean XMLStopOffsetSpecified
        {
            get { return (iStopOffset != TimeSpan.MinValue); }
        }

        public override void Process(IDableObject item)
        {
            // Items of any other type pass through unchanged.
            if (item is Read || item is Alarm)
            {

                DateTime itime = parent.SimNow;  
                // The test is strictly after SimEndDate, so an item stamped exactly at the end
                // still goes out.
                if (itime > parent.SimEndDate) { throw new EndOfStreamException(); }

                ((item as Read) ?? (item as Alarm).Read).TimeStamp = itime;
                // An alarm carries the time twice: on its inner Read, set above, and as AlarmTime.
                if(item is Alarm) { (item as Alarm).AlarmTime = itime; }
            }
        }

        public override void Initialize(VehicleSimulator parent)
        {
            // A start or stop given both as a timestamp and as an offset is rejected as invalid
            // data.
            if ((XMLStartTimeStampSpecified) && (XMLStartOffsetSpecified)) { throw new InvalidDataException("Cannot specify both StartTimeStamp and StartOffset."); }
            if ((XMLStopTimeStampSpecified) && (XMLStopOffsetSpecified)) { throw new InvalidDataException("Cannot specify both StopTimeStamp and StopOffset."); }

            this.parent = parent;

            if (XMLStartTimeStampSpecified) { parent.SimStartDate = this.iStartTimeStamp; }
            // The simulator's InitializeScript sets RealStartDate before calling this method, so
            // offsets count from the start of the current script. For example, StopOffset 01:00:00
            // sets SimEndDate one hour after that moment.
            if (XMLStartOffsetSpecified) { parent.SimStartDate = parent.RealStartDate + this.iStartOffset; }
            if (XMLStopTimeStampSpecified) { parent.SimEndDate = this.iStopTimeStamp; }
            if (XMLStopOffsetSpecified) { parent.SimEndDate = parent.RealStartDate + this.iStopOffset; }
        }
    }
}
