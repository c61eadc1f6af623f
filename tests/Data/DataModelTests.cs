/*
 * Round-trip tests for the core data model: hot-list entries, users, reads and alarms, sites held
 * in a message buffer, and hash functions. Write serializes an object with XmlSerializer and
 * parses the text into an XElement, so a test can check which elements and attributes appear. Read
 * turns that XElement back into an object. Both take optional XmlAttributeOverrides, which a type
 * can fill through GetStructure to choose another layout. A document must be read with the same
 * overrides it was written with. The only shared resource is a temporary file that one test
 * creates and deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using System.Xml.Serialization;
using LPRCore;
using LPRCore.Devices.PubSub;
using LPRCore.Properties;
using Xunit;

namespace Tests.Data
{
    /// <summary>The item list of a simulator script, as VehicleSimulator.Script declares it.</summary>
    public class ScriptItems
    {
        /// <summary>
        /// Each XmlArrayItem binds an element name in the lprcore namespace to one concrete type,
        /// so on reading the name alone decides whether a Read or an Alarm is built; a list member
        /// of any other type cannot be written.
        /// </summary>
        [XmlArray("Items")]
        [XmlArrayItem("read", typeof(Read), Namespace = "valnovel:lprcore")]
        [XmlArrayItem("alarm", typeof(Alarm), Namespace = "valnovel:lprcore")]
        public List<IDableObject> Items = new List<IDableObject>();
    }

    public class DataModelTests
    {
        /// <summary>
        /// Child elements are looked up with this namespace; a name without it finds nothing, and
        /// an Assert.Null on such a lookup would pass whatever was written.
        /// </summary>
        static readonly XNamespace ns = "valnovel:lprcore";

        static XElement Write(object item, XmlAttributeOverrides overrides = null)
        {
            StringWriter text = new StringWriter();
            new XmlSerializer(item.GetType(), overrides ?? new XmlAttributeOverrides()).Serialize(text, item);
            return XElement.Parse(text.ToString());
        }

        static T Read<T>(XElement xml, XmlAttributeOverrides overrides = null)
        {
            return (T)new XmlSerializer(typeof(T), overrides ?? new XmlAttributeOverrides()).Deserialize(new StringReader(xml.ToString()));
        }

        /// <summary>
        /// Class 12 is expected in both elements, while class 50 is expected as 0 in AlarmClassId
        /// and as 50 only in AlarmClassId2, from which reading restores it.
        /// </summary>
        [Theory]
        [InlineData(12, "12")]
        [InlineData(50, "0")]
        public void HotListEntryRoundTripKeepsValuesAndLegacyAlarmClass(int alarmClass, string legacy)
        {
            HotListEntry entry = new HotListEntry { Plate = "ABC123", CountryId = "US", AlarmClassId = alarmClass, CreateDate = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(-5)) };
            XElement xml = Write(entry);

            Assert.Equal("entry", xml.Name.LocalName);
            Assert.Equal(legacy, (string)xml.Element(ns + "AlarmClassId"));
            Assert.Equal(alarmClass.ToString(), (string)xml.Element(ns + "AlarmClassId2"));
            foreach (string optional in new[] { "HashedPlate", "BeginDate", "EndDate", "PlateClassId", "ReadID", "Notes" })
                Assert.Null(xml.Element(ns + optional));
            HotListEntry back = Read<HotListEntry>(xml);
            Assert.Equal(entry.ID, back.ID);
            Assert.Equal(alarmClass, back.AlarmClassId);
            Assert.Equal(entry.CreateDate, back.CreateDate);
            // DateTimeOffset equality compares only the instant, so the -5 hour offset needs its
            // own check.
            Assert.Equal(entry.CreateDate.Offset, back.CreateDate.Offset);
            Assert.Equal(entry.InstanceID, back.InstanceID);
        }

        [Fact]
        public void HotListEntryVersion2StructureCarriesInstanceAndOnlyLegacyClass()
        {
            HotListEntry entry = new HotListEntry { Plate = "ABC123", AlarmClassId = 50 };
            XmlAttributeOverrides overrides = new XmlAttributeOverrides();
            // GetStructure fills overrides with the version 2 layout, and the same overrides are
            // passed to both Write and Read below.
            entry.GetStructure(overrides, 2);
            XElement xml = Write(entry, overrides);

            // In this layout InstanceID travels as an unqualified instance attribute on the root
            // and AlarmClassId2 is gone, so class 50 survives only as the legacy 0.
            Assert.Equal(entry.InstanceID.ToString(), (string)xml.Attribute("instance"));
            Assert.Null(xml.Element(ns + "AlarmClassId2"));
            Assert.Equal("0", (string)xml.Element(ns + "AlarmClassId"));
            Assert.Equal("ABC123", Read<HotListEntry>(xml, overrides).Plate);
        }

        [Fact]
        public void HotListEntryInstanceIDFollowsCoveredFieldsOnly()
        {
            // InstanceID is derived from some fields of the entry; the steps below change one
            // field at a time to see which ones move it.
            HotListEntry entry = new HotListEntry { Plate = "ABC123", BeginDate = new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero) };
            Guid first = entry.InstanceID;

            entry.ListId = Guid.NewGuid();
            // ListId is shown to be left out; 14:00 at +2 is the same instant as 12:00 at UTC, so
            // this does not show whether BeginDate is left out or covered only by its instant.
            entry.BeginDate = new DateTimeOffset(2024, 1, 1, 14, 0, 0, TimeSpan.FromHours(2));
            Assert.Equal(first, entry.InstanceID);
            entry.Plate = "ABC124";
            Assert.NotEqual(first, entry.InstanceID);
            entry.Plate = "ABC123";
            entry.ID = Guid.NewGuid();
            Assert.NotEqual(first, entry.InstanceID);
        }

        [Fact]
        public void UserDataRoundTripLeavesOutUnsetDates()
        {
            UserData user = new UserData { UserName = "anna", Provider = UserData.Providers.ActiveDirectory, LastLoginDate = new DateTimeOffset(2024, 2, 3, 4, 5, 6, TimeSpan.FromHours(1)), CreationDate = DateTimeOffset.UtcNow };
            XElement xml = Write(user);

            // Without a domain or lockout date nothing is written for them, while the failed
            // attempt count is written even at its default.
            Assert.Null(xml.Attribute("domain"));
            Assert.Null(xml.Element(ns + "lastlockoutdate"));
            Assert.NotNull(xml.Element(ns + "failedpasswordattemptcount"));
            UserData back = Read<UserData>(xml);
            Assert.Equal("anna", back.UserName);
            Assert.Equal(UserData.Providers.ActiveDirectory, back.Provider);
            Assert.Equal(user.LastLoginDate, back.LastLoginDate);
            Assert.Equal(TimeSpan.FromHours(1), back.LastLoginDate.Value.Offset);
            Assert.Null(back.LastLockOutDate);
            Assert.Equal(user.ID, back.ID);
        }

        /// <summary>
        /// An Embedded user is refused when not approved, when locked out, or when CreationDate is
        /// 100 days back against the 90 day limit, and the message names the reason; an
        /// ActiveDirectory user passes with all three against it.
        /// </summary>
        [Theory]
        [InlineData(UserData.Providers.Embedded, false, false, 1, "disabled")]
        [InlineData(UserData.Providers.Embedded, true, true, 1, "locked out")]
        [InlineData(UserData.Providers.Embedded, true, false, 100, "expired")]
        [InlineData(UserData.Providers.Embedded, true, false, 1, null)]
        [InlineData(UserData.Providers.ActiveDirectory, false, true, 100, null)]
        public void UserDataValidForLogin(UserData.Providers provider, bool approved, bool lockedOut, int passwordAgeDays, string refusal)
        {
            // The password age is set only through CreationDate, counted back from the current
            // local time.
            UserData user = new UserData { Provider = provider, IsApproved = approved, IsLockedOut = lockedOut, CreationDate = DateTimeOffset.Now.AddDays(-passwordAgeDays) };
            Exception error = Record.Exception(() => user.ValidForLogin(TimeSpan.FromDays(90)));
            if (refusal == null)
                Assert.Null(error);
            else
                Assert.Contains(refusal, Assert.IsType<AccessViolationException>(error).Message);
        }

        /// <summary>
        /// Fills every part of a read, nested GPS, snapshot and plate rectangle included, so
        /// round-trip and clone checks reach nested objects.
        /// </summary>
        static Read MakeRead()
        {
            return new Read
            {
                Plate = "XYZ789", State = "NY", Camera = "Lane1", Confidence = 87, Speed = 42.5f, Class = "car",
                TimeStamp = new DateTimeOffset(2024, 3, 4, 5, 6, 7, TimeSpan.FromHours(3)),
                SiteId = Guid.NewGuid(), CameraSiteId = Guid.NewGuid(), DomainId = 4,
                ImageData = new byte[] { 1, 2, 3 },
                PlateLocation = new Read.CustomRectangle(10, 20, 30, 40),
                OverviewImages = new[] { new Snapshot(new byte[] { 9, 8 }) },
                GPSInformation = new GpsInformation { Position = new GpsCoordinates { Latitude = 45.5, Longitude = -122.25 }, TimeStamp = new DateTime(2024, 3, 4), Velocity = new VelocityInformation { NorthVelocity = 1.5f, EastVelocity = -2 } },
            };
        }

        static void AssertSameRead(Read expected, Read actual)
        {
            Assert.Equal(expected.ID, actual.ID);
            Assert.Equal(new object[] { expected.Plate, expected.State, expected.Camera, expected.Confidence, expected.Speed, expected.Class, expected.SiteId, expected.CameraSiteId, expected.DomainId, expected.PlateLocation },
                new object[] { actual.Plate, actual.State, actual.Camera, actual.Confidence, actual.Speed, actual.Class, actual.SiteId, actual.CameraSiteId, actual.DomainId, actual.PlateLocation });
            Assert.Equal(expected.TimeStamp, actual.TimeStamp);
            Assert.Equal(expected.TimeStamp.Offset, actual.TimeStamp.Offset);
            Assert.Equal(expected.ImageData, actual.ImageData);
            Assert.Equal(expected.OverviewImages.Single().ImageData, actual.OverviewImages.Single().ImageData);
            Assert.Equal(expected.GPSInformation.Position, actual.GPSInformation.Position);
            Assert.Equal(expected.GPSInformation.TimeStamp, actual.GPSInformation.TimeStamp);
            Assert.Equal(expected.GPSInformation.Velocity.EastVelocity, actual.GPSInformation.Velocity.EastVelocity);
        }

        [Fact]
        public void ReadAndAlarmRoundTripThroughScriptItems()
        {
            Read read = MakeRead();
            Alarm alarm = new Alarm { Read = MakeRead(), AlarmTime = new DateTimeOffset(2024, 3, 4, 5, 6, 8, TimeSpan.Zero) };
            XElement xml = Write(new ScriptItems { Items = { read, alarm } });
            // The Items wrapper itself has no namespace, while each member is named read or alarm
            // in the lprcore namespace, in list order.
            Assert.Equal(new[] { ns + "read", ns + "alarm" }, xml.Element("Items").Elements().Select(e => e.Name));
            Assert.Null(Write(new Read()).Element(ns + "Speed"));

            ScriptItems back = Read<ScriptItems>(xml);
            AssertSameRead(read, (Read)back.Items[0]);
            Alarm alarmBack = (Alarm)back.Items[1];
            Assert.Equal(alarm.AlarmTime, alarmBack.AlarmTime);
            AssertSameRead(alarm.Read, alarmBack.Read);

            // Hand-written input: the read nested in the alarm inherits the default namespace, and
            // neither read carries a Speed.
            ScriptItems written = Read<ScriptItems>(XElement.Parse("<ScriptItems><Items><read xmlns=\"valnovel:lprcore\"><Plate>P1</Plate></read><alarm xmlns=\"valnovel:lprcore\"><read><Plate>P2</Plate></read></alarm></Items></ScriptItems>"));
            Assert.Equal("P1", ((Read)written.Items[0]).Plate);
            Assert.Equal("P2", ((Alarm)written.Items[1]).Read.Plate);
            // SpeedSpecified follows the XmlSerializer convention of a Specified companion, so it
            // stays false when no Speed element was read.
            Assert.False(((Read)written.Items[0]).SpeedSpecified);
        }

        [Fact]
        public void CloneIsDeep()
        {
            // Clone must copy nested objects: each change to the copy below reaches into a byte
            // array, a snapshot or the GPS position, and the template must keep its values.
            Read template = MakeRead();
            Guid overviewId = template.OverviewImages[0].ID;
            Read copy = (Read)template.Clone();
            AssertSameRead(template, copy);

            copy.ImageData[0] = 99;
            copy.OverviewImages[0].ID = Guid.NewGuid();
            copy.GPSInformation.Position.Latitude = 0;
            Assert.Equal(new byte[] { 1, 2, 3 }, template.ImageData);
            Assert.Equal(overviewId, template.OverviewImages[0].ID);
            Assert.Equal(45.5, template.GPSInformation.Position.Latitude);

            Alarm alarmTemplate = new Alarm { Read = MakeRead() };
            ((Alarm)alarmTemplate.Clone()).Read.Plate = "CHANGED";
            // The Alarm clone must copy its Read as well, leaving the template's plate as it was.
            Assert.Equal("XYZ789", alarmTemplate.Read.Plate);
        }

        [Fact]
        public void MessageBufferReturnsStoredItemsOfTheQueriedType()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Three sites and a read: the first site has a parent, the second a domain
                // attribute of 2, the third only a name.
                File.WriteAllText(path, "<Items>" +
                    "<site xmlns=\"valnovel:lprcore\"><SiteName>North</SiteName><SiteTypeId>3</SiteTypeId><ParentId>5d1b8b7c-9f0e-4a57-8c0a-2d7f8f5c6e01</ParentId></site>" +
                    "<read xmlns=\"valnovel:lprcore\"><Plate>P1</Plate></read>" +
                    "<site xmlns=\"valnovel:lprcore\" domain=\"2\"><SiteName>South</SiteName><SiteTypeId>1</SiteTypeId></site>" +
                    "<site xmlns=\"valnovel:lprcore\"><SiteName>East</SiteName></site></Items>");
                MessageBuffer buffer = new MessageBuffer { Path = path };

                // Count 2 returns the first two sites in file order, skipping the read between
                // them and leaving out East.
                List<Site> sites = buffer.BufferQuery(new BufferQuery { DataType = "site", Count = 2 }).Results.Cast<Site>().ToList();
                Assert.Equal(new[] { "North", "South" }, sites.Select(s => s.SiteName));
                Assert.Equal(Guid.Parse("5d1b8b7c-9f0e-4a57-8c0a-2d7f8f5c6e01"), sites[0].ParentId);
                // A site with no domain attribute reads back with DomainId -1.
                Assert.Equal(new[] { -1, 2 }, sites.Select(s => s.DomainId));
                // Count is an upper bound: a query for reads returns the single read in the file.
                Assert.Equal("P1", ((Read)buffer.BufferQuery(new BufferQuery { DataType = "read", Count = 10 }).Results.Single()).Plate);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(typeof(HasherSHA1))]
        [InlineData(typeof(HasherSHA256))]
        public void HashersSurviveBinarySerializationAndDifferByIteration(Type hasherType)
        {
            // Each hasher type is built with the argument 7; one built with 8 must hash the same
            // bytes differently.
            IHashFunc hasher = (IHashFunc)Activator.CreateInstance(hasherType, 7);
            byte[] item = { 1, 2, 3, 4 };
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, hasher);
            stream.Position = 0;
            IHashFunc copy = (IHashFunc)formatter.Deserialize(stream);

            Assert.Equal(hasher, copy);
            Assert.Equal(hasher.Hash(item), copy.Hash(item));
            Assert.NotEqual(hasher.Hash(item), ((IHashFunc)Activator.CreateInstance(hasherType, 8)).Hash(item));
        }
    }
}
