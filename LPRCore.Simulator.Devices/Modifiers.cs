/*
 * Fills in missing fields of simulated reads, alarms and site-bearing items, one concern per
 * modifier: site, GPS position, plate text and images. The simulator calls Initialize(parent) on
 * each modifier at start-up and then Process for every item. Process only writes a field that is
 * still unset, so a value filled by one modifier is left alone by the others. The list-based
 * modifiers share one pattern: a counter reset to -1 in Initialize and advanced atomically on each
 * pick, or a random index when Randomize is set. Random values come from
 * VehicleSimulator.GetRandom().
 */
using LPRCore.Devices.PubSub;
using LPRCore.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace LPRCore.Simulator.Devices
{
    /// <summary>
    /// XmlSerializer needs every concrete subclass listed here to read or write a Modifier through
    /// the base type, so a new modifier class that is stored in configuration has to be added to
    /// this list.
    /// </summary>
    [XmlInclude(typeof(ImageModifierFolder))]
    [XmlInclude(typeof(CameraCustom))]
    [XmlInclude(typeof(CameraAD3FG))]
    [XmlInclude(typeof(CameraAD3FH))]
    [XmlInclude(typeof(ModifierPlateRandom))]
    [XmlInclude(typeof(ModifierPlateList))]
    [XmlInclude(typeof(ModifierSiteList))]
    [XmlInclude(typeof(ModifierSiteDB))]
    [XmlInclude(typeof(ModifierGPSList))]
    [XmlInclude(typeof(ModifierGPSMovement))]
    [XmlInclude(typeof(ModifierTimestamp))]
    [XmlInclude(typeof(ModifierWriteRate))]
    [XmlInclude(typeof(ModifierCaptureRate))]
    [XmlInclude(typeof(ImageModifierSingle))]
    [XmlInclude(typeof(ImageModifierRandom))]
    public abstract class Modifier
    {
        /// <summary>
        /// Modifies an object.
        /// </summary>
        public abstract void Process(IDableObject item);

        /// <summary>
        /// Initializes the modifier. Called when the simulator starts.
        /// </summary>
        public virtual void Initialize(VehicleSimulator parent)
        {
        }
    }

    /// <summary>
    /// Base for modifiers that stamp a site onto items implementing ISiteIDable. Site type 3 is
    /// handled as a camera, which belongs to a parent site.
    /// </summary>
    public abstract class ModifierSite : Modifier
    {
        /// <summary>
        /// Gets a site to modify an object with.
        /// </summary>
        public abstract Site GetSite();

        /// <summary>
        /// GetSite is called for every ISiteIDable item before any field is checked, so a
        /// sequential list advances even when the item already has all its site fields.
        /// </summary>
        public override void Process(IDableObject item)
        {
            if (item is ISiteIDable)
            {
                ISiteIDable siteRead = item as ISiteIDable;
                Site site = GetSite();
                // Checked before any field is written, so a camera site without a parent fails
                // before the item is changed.
                if (site.SiteTypeId == 3 && !site.ParentId.HasValue)
                {
                    throw new InvalidDataException("For cameras, there must be a parent site ID.");
                }
                if (!siteRead.SiteIdSpecified)
                {
                    // For a camera site the item records the parent site's ID. For example, camera
                    // ID 42 with parent 7 gives SiteId 7, and the camera's own ID goes into
                    // CameraSiteId below.
                    siteRead.SiteId = site.SiteTypeId == 3 ? site.ParentId.Value : site.ID;
                }
                if (!siteRead.DomainIdSpecified)
                {
                    siteRead.DomainId = site.DomainId;
                }
                if (item is Read || item is Alarm)
                {
                    // An Alarm carries its read in Alarm.Read, so camera details are written to
                    // that inner read.
                    Read read = (item as Read) ?? (item as Alarm).Read;
                    if (!read.CameraSiteIdSpecified && site.SiteTypeId == 3)
                    {
                        read.CameraSiteId = site.ID;
                        read.Camera = site.SiteName;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Supplies sites from a configured list, either in order or at random.
    /// </summary>
    public class ModifierSiteList : ModifierSite
    {
        /// <summary>
        /// List of sites to simulate.
        /// </summary>
        [Category("Simulation")]
        [Description("List of sites to simulate.")]
        [XmlArrayItem("site", Namespace = "valnovel:lprcore")]
        public List<Site> Sites { get { return iSites; } set { iSites = value; } }
        private List<Site> iSites = new List<Site>();

        /// <summary>
        /// Set to true to repeat the list of items.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to repeat the list of items.")]
        public bool RepeatItems { get { return iRepeatItems; } set { iRepeatItems = value; } }
        private bool iRepeatItems = true;

        /// <summary>
        /// Randomizes.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to select randomly from list.")]
        public bool Randomize { get { return iRandomize; } set { iRandomize = value; } }
        private bool iRandomize = false;

        /// <summary>
        /// Shared pick counter. Initialize sets it to -1 so that the first Interlocked.Increment
        /// returns 0.
        /// </summary>
        private volatile int i;

        /// <summary>
        /// An empty list is rejected here because both GetSite branches index into it. Initialize
        /// also restarts the sequence.
        /// </summary>
        public override void Initialize(VehicleSimulator parent)
        {
            if (iSites.Count == 0)
            {
                throw new InvalidDataException("ModifierSiteList must have at least 1 site.");
            }
            i = -1;
        }

        public override Site GetSite()
        {
            if (iRandomize)
            {
                return iSites[VehicleSimulator.GetRandom().Next(iSites.Count)];
            }
            else
            {
                // Interlocked.Increment gives each concurrent caller a distinct number, so two
                // threads never get the same position in the sequence.
                int selected = System.Threading.Interlocked.Increment(ref i);
                if (!iRepeatItems && selected >= iSites.Count)
                {
                    throw new EndOfStreamException();
                }
                // The cast to uint keeps the index non-negative if the counter wraps past
                // int.MaxValue. With 3 sites, selected values 0,1,2,3,4 give indexes 0,1,2,0,1.
                return iSites[(int)((uint)selected % iSites.Count)];
            }
        }

    }


    /// <summary>
    /// Loads sites from a MessageBuffer query at start-up and then hands them out like
    /// ModifierSiteList. Only sites of type 3 (cameras) are kept.
    /// </summary>
    public class ModifierSiteDB : ModifierSite
    {
        /// <summary>
        /// The query to run.
        /// </summary>
        [Category("Simulation")]
        [Description("The query to run in order to retreive sites. If unspecified, then all sites are queried.")]
        [XmlElement(Namespace = "valnovel:lprcore")]
        public BufferQuery Query { get { return iQuery; } set { iQuery = value; } }
        private BufferQuery iQuery;

        /// <summary>
        /// The database.
        /// </summary>
        [Category("Simulation")]
        [Description("Database to query sites from.")]
        public MessageBuffer Buffer { get { return iBuffer; } set { iBuffer = value; } }
        private MessageBuffer iBuffer;

        /// <summary>
        /// Set to true to repeat the list of items.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to repeat the list of items.")]
        public bool RepeatItems { get { return iRepeatItems; } set { iRepeatItems = value; } }
        private bool iRepeatItems = true;

        /// <summary>
        /// Randomizes.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to select randomly from list.")]
        public bool Randomize { get { return iRandomize; } set { iRandomize = value; } }
        private bool iRandomize = false;

        private List<Site> iSites;

        private volatile int i;

        public override void Initialize(VehicleSimulator parent)
        {
            if (iBuffer == null)
            {
                throw new InvalidDataException("ModifierSiteDB does not have a buffer defined.");
            }
            // When a Query is configured, the same object is used, so setting DataType below also
            // changes the configured Query.
            BufferQuery query = iQuery;
            if (query == null)
            {
                // Without a configured query, up to 100000 sites are requested.
                query = new BufferQuery()
                {
                    Count = 100000,
                };
            }
            query.DataType = "site";
            i = -1;
            // Only the Results of the one continuation returned here are used. No further pages
            // are fetched.
            var continuation = iBuffer.BufferQuery(query);
            // Sites of any type other than 3 are dropped. If none are left, both GetSite branches
            // have an empty list to index.
            iSites = new List<Site>(continuation.Results.Cast<Site>().Where(s => s.SiteTypeId == 3));
        }

        public override Site GetSite()
        {
            if (iRandomize)
            {
                return iSites[VehicleSimulator.GetRandom().Next(iSites.Count)];
            }
            else
            {
                int selected = System.Threading.Interlocked.Increment(ref i);
                if (!iRepeatItems && selected >= iSites.Count)
                {
                    throw new EndOfStreamException();
                }
                return iSites[(int)((uint)selected % iSites.Count)];
            }
        }
    }

    /// <summary>
    /// Base for modifiers that give a read or alarm a GPS fix when it has none.
    /// </summary>
    public abstract class ModifierGPS : Modifier
    {
        /// <summary>
        /// Gets a GPS to modify an object with.
        /// </summary>
        public abstract GpsInformation GetGPS();

        /// <summary>
        /// GetGPS is called only when the read has no GPSInformation yet, so an existing fix does
        /// not advance the list.
        /// </summary>
        public override void Process(IDableObject item)
        {
            if (item is Read || item is Alarm)
            {
                Read read = (item as Read) ?? (item as Alarm).Read;
                if (read.GPSInformation == null)
                {
                    read.GPSInformation = GetGPS();
                }
            }
        }
    }

    public class ModifierGPSList : ModifierGPS
    {
        /// <summary>
        /// List of GPSes to simulate.
        /// </summary>
        [Category("Simulation")]
        [Description("List of GPS positions to visit.")]
        [XmlArrayItem("gps", Namespace = "valnovel:lprcore")]
        public List<GpsCoordinates> GPSes { get { return iGPSes; } set { iGPSes = value; } }
        private List<GpsCoordinates> iGPSes = new List<GpsCoordinates>();

        /// <summary>
        /// Set to true to repeat the list of items.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to repeat the list of items.")]
        public bool RepeatItems { get { return iRepeatItems; } set { iRepeatItems = value; } }
        private bool iRepeatItems = true;

        /// <summary>
        /// Randomizes.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to select randomly from list.")]
        public bool Randomize { get { return iRandomize; } set { iRandomize = value; } }
        private bool iRandomize = false;

        /// <summary>
        /// Saved in Initialize so that GetGPS can stamp fixes with the simulation clock.
        /// ModifierGPSMovement also reads it.
        /// </summary>
        protected VehicleSimulator parent;

        private volatile int i;

        public override void Initialize(VehicleSimulator parent)
        {
            if (iGPSes.Count == 0)
            {
                throw new InvalidDataException("ModifierGPSList must have at least 1 gps.");
            }
            i = -1;
            this.parent = parent;
        }

        /// <summary>
        /// Returns a fresh GpsInformation on each call, with the chosen position and parent.SimNow
        /// as its timestamp. Initialize must run first to set parent.
        /// </summary>
        public override GpsInformation GetGPS()
        {
            DateTime now = parent.SimNow;
            if (iRandomize)
            {
                return new GpsInformation()
                {
                    Position = iGPSes[VehicleSimulator.GetRandom().Next(iGPSes.Count)],
                    TimeStamp = now,
                };
            }
            else
            {
                int selected = System.Threading.Interlocked.Increment(ref i);
                if (!iRepeatItems && selected >= iGPSes.Count)
                {
                    throw new EndOfStreamException();
                }
                return new GpsInformation()
                {
                    Position = iGPSes[(int)((uint)selected % iGPSes.Count)],
                    TimeStamp = now,
                };
            }
        }
    }

    /// <summary>
    /// Moves a virtual vehicle along the GPS list at a constant speed. Its position comes from the
    /// simulated time elapsed since SimStartDate, not from the number of calls made.
    /// </summary>
    public class ModifierGPSMovement : ModifierGPSList
    {
        /// <summary>
        /// Speed of the vehicle.
        /// </summary>
        [Category("Simulation")]
        [Description("Speed of vehicle in KPH. Defaults to 100 km/hour.")]
        public double Speed { get { return iSpeed; } set { iSpeed = value; } }
        private double iSpeed = 100;

        /// <summary>
        /// The current leg runs from lastpoint to nextpoint. distance_lastpoint is the total
        /// distance in km up to lastpoint, and distance_nextpoint is the length of the current leg.
        /// </summary>
        private double distance_lastpoint, distance_nextpoint;
        private GpsCoordinates lastpoint, nextpoint;

        /// <summary>
        /// Two points are needed to form the first leg. base.Initialize checks for an empty list
        /// and saves parent before the two base.GetGPS calls below use it.
        /// </summary>
        public override void Initialize(VehicleSimulator parent)
        {
            if (GPSes.Count <= 1)
            {
                throw new InvalidDataException("ModifierGPSMovement must have at least 2 coordinates.");
            }
            base.Initialize(parent);
            // Each of these two calls takes the next entry from the list (or a random one when
            // Randomize is set), so the first leg is from entry 0 to entry 1.
            lastpoint = base.GetGPS().Position;
            nextpoint = base.GetGPS().Position;
            distance_lastpoint = 0.0;
            distance_nextpoint = GPSDistance(lastpoint, nextpoint);
        }

        /// <summary>
        /// Distance in km equals elapsed hours times Speed. For example, 30 simulated minutes at
        /// 100 km/h gives 50 km. The while loop moves the leg forward until that distance falls
        /// inside it, and the position is then interpolated linearly within the leg.
        /// </summary>
        public override GpsInformation GetGPS()
        {
            DateTime now = parent.SimNow;
            TimeSpan dt = parent.SimNow - parent.SimStartDate;
            double distance_traveled = dt.TotalHours * iSpeed;
            // Several legs can be skipped in one call when a lot of time has passed. With
            // RepeatItems false, running off the end of the list throws EndOfStreamException from
            // base.GetGPS.
            while (distance_traveled > distance_lastpoint + distance_nextpoint)
            {
                lastpoint = nextpoint;
                nextpoint = base.GetGPS().Position;
                distance_lastpoint += distance_nextpoint;
                distance_nextpoint = GPSDistance(lastpoint, nextpoint);
            }
            GpsCoordinates nextgps = new GpsCoordinates();
            // Fraction of the current leg covered. Example: the leg starts at 40 km, is 20 km
            // long, and 50 km have been travelled, giving 0.5, the midpoint of lastpoint and
            // nextpoint in latitude and longitude.
            double location_on_this_leg = (distance_traveled - distance_lastpoint) / distance_nextpoint;
            nextgps.Latitude = (nextpoint.Latitude - lastpoint.Latitude) * location_on_this_leg + lastpoint.Latitude;
            nextgps.Longitude = (nextpoint.Longitude - lastpoint.Longitude) * location_on_this_leg + lastpoint.Longitude;
            // The velocity follows the direction of the current leg and has magnitude Speed in the
            // same units as Speed.
            VelocityInformation velocity = GPSVelocity(lastpoint, nextpoint, iSpeed);
            return new GpsInformation()
            {
                Position = nextgps,
                TimeStamp = now,
                Velocity = velocity,
            };
        }

        /// <summary>
        /// Haversine great-circle distance with an earth radius of 6371, so the result is in km and
        /// matches Speed in km/h.
        /// </summary>
        private static double GPSDistance(GpsCoordinates g1, GpsCoordinates g2)
        {
            double dLat = ToRadians(g2.Latitude - g1.Latitude);
            double dLon = ToRadians(g2.Longitude - g1.Longitude);
            double lat1 = ToRadians(g1.Latitude);
            double lat2 = ToRadians(g2.Latitude);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Sin(dLon / 2) * Math.Sin(dLon / 2) * Math.Cos(lat1) * Math.Cos(lat2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return 6371 * c;
        }

        private static VelocityInformation GPSVelocity(GpsCoordinates g1, GpsCoordinates g2, double speed)
        {
            // The direction is taken on the flat latitude/longitude plane. A leg due north
            // (longitude unchanged, latitude rising) gives π/2, so EastVelocity is 0 and
            // NorthVelocity is the full speed.
            double direction = Math.Atan2(g2.Latitude - g1.Latitude, g2.Longitude - g1.Longitude);
            return new VelocityInformation
            {
                EastVelocity = (float)(Math.Cos(direction) * speed),
                NorthVelocity = (float)(Math.Sin(direction) * speed),
            };
        }

        private static double ToRadians(double d)
        {
            return d * Math.PI / 180;
        }
    }

    /// <summary>
    /// Base for modifiers that attach a plate (BW) image and overview images to a read.
    /// </summary>
    public abstract class ImageModifier : Modifier
    {
        /// <summary>
        /// Gets a bw image.
        /// </summary>
        public abstract byte[] GetBWImage(Read read);

        /// <summary>
        /// Gets a live image.
        /// </summary>
        public abstract byte[] GetLiveImage();

        /// <summary>
        /// Gets an overview image.
        /// </summary>
        public abstract byte[] GetOverviewImage(Read read);

        /// <summary>
        /// Number of overview images.
        /// </summary>
        [Category("Image Attributes")]
        [Description("Number of overview images to add.")]
        public int OverviewCount { get { return iOverviewCount; } set { iOverviewCount = value; } }
        private int iOverviewCount = 1;

        /// <summary>
        /// Each image is filled only when missing. The plate image is produced before the
        /// overviews, and the read is passed in, so a plate already set on the read can be used by
        /// subclasses that draw it.
        /// </summary>
        public override void Process(IDableObject item)
        {
            if (item is Read || item is Alarm)
            {
                Read read = (item as Read) ?? (item as Alarm).Read;
                if (read.ImageData == null)
                {
                    read.ImageData = GetBWImage(read);
                }
                if (read.OverviewImages == null)
                {
                    // Calls GetOverviewImage once per overview, so OverviewCount 3 gives three
                    // snapshots, and 0 gives an empty array.
                    read.OverviewImages = Enumerable.Range(0, OverviewCount).Select(i => new Snapshot(GetOverviewImage(read))).ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Returns the same configured byte arrays for every read.
    /// </summary>
    public class ImageModifierSingle : ImageModifier
    {
        /// <summary>
        /// Bw image to use.
        /// </summary>
        [Category("Simulation")]
        [Description("Uses static data for the plate image.")]
        public byte[] Plate { get { return iPlate; } set { iPlate = value; } }
        private byte[] iPlate;

        /// <summary>
        /// Color image to use.
        /// </summary>
        [Category("Simulation")]
        [Description("Uses static data for the overview image.")]
        [XmlElement("Overview", typeof(byte[]))]
        public byte[] Overview { get { return iOverview; } set { iOverview = value; } }
        private byte[] iOverview;

        public override byte[] GetBWImage(Read read)
        {
            // The same array instance is handed to every read. The BW image is null if Plate was
            // never set.
            return iPlate;
        }

        public override byte[] GetOverviewImage(Read read)
        {
            return iOverview;
        }

        public override byte[] GetLiveImage()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Produces random bytes as image data. The defaults are 2560 bytes for the plate and 25600 for
    /// the overview.
    /// </summary>
    public class ImageModifierRandom : ImageModifier
    {
        /// <summary>
        /// Cached buffers. With ReuseImage true they are filled once on first use and then shared
        /// by every read and every overview snapshot.
        /// </summary>
        private byte[] plate, overview;

        /// <summary>
        /// Number of bytes of bw image.
        /// </summary>
        [Category("Simulation")]
        [Description("Size of plate image to generate.")]
        public int PlateSize { get { return iPlateSize; } set { iPlateSize = value; } }
        private int iPlateSize = 256 * 10;

        /// <summary>
        /// Number of bytes of color image.
        /// </summary>
        [Category("Simulation")]
        [Description("Size of overview image to generate.")]
        public int OverviewSize { get { return iOverviewSize; } set { iOverviewSize = value; } }
        private int iOverviewSize = 1024 * 25;

        /// <summary>
        /// Do you want to reuse the same image?
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to resuse the same random data.")]
        public bool ReuseImage { get { return iReuseImage; } set { iReuseImage = value; } }
        private bool iReuseImage = true;

        public override byte[] GetBWImage(Read read)
        {
            // With ReuseImage false, a new buffer is made on each call and replaces the cached
            // one.
            if (!ReuseImage || plate == null)
            {
                plate = new byte[iPlateSize];
                VehicleSimulator.GetRandom().NextBytes(plate);
            }
            return plate;
        }

        public override byte[] GetOverviewImage(Read read)
        {
            if (!ReuseImage || overview == null)
            {
                overview = new byte[iOverviewSize];
                VehicleSimulator.GetRandom().NextBytes(overview);
            }
            return overview;
        }

        public override byte[] GetLiveImage()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Reads image files picked at random from a directory that matches a wildcard pattern.
    /// </summary>
    public class ImageModifierFolder : ImageModifier
    {
        /// <summary>
        /// The directory is listed twice, once to count the matches and once to skip to the chosen
        /// one. If nothing matches, Next(0) returns 0 and FirstOrDefault gives null.
        /// </summary>
        private static string RandomFile(string directory, string pattern)
        {
            int size = Directory.EnumerateFiles(directory, pattern).Count();
            int selected = VehicleSimulator.GetRandom().Next(size);
            return Directory.EnumerateFiles(directory, pattern).Skip(selected).Take(1).FirstOrDefault();
        }

        private static string RandomFile(string directoryAndPattern)
        {
            return RandomFile(Path.GetDirectoryName(directoryAndPattern), Path.GetFileName(directoryAndPattern));
        }

        /// <summary>
        /// The directory to use for images.
        /// </summary>
        [Category("Simulation")]
        [Description("Loads a random image from the specified path.")]
        [XmlElement("ImageLibrary")]
        public string ImageLibrary { get { return iImageLibrary; } set { iImageLibrary = value; } }
        private string iImageLibrary;

        /// <summary>
        /// The directory to use for color images.
        /// </summary>
        [Category("Simulation")]
        [Description("Loads a random image from the specified path for color image.")]
        [XmlElement("ImageLibraryColor")]
        public string ImageLibraryColor { get { return iImageLibraryColor; } set { iImageLibraryColor = value; } }
        private string iImageLibraryColor;

        public override byte[] GetBWImage(Read read)
        {
            return File.ReadAllBytes(ImageModifierFolder.RandomFile(iImageLibrary));
        }

        public override byte[] GetOverviewImage(Read read)
        {
            // Overviews come from ImageLibraryColor when it is set, otherwise from the same
            // library as the BW images.
            return File.ReadAllBytes(ImageModifierFolder.RandomFile(iImageLibraryColor ?? iImageLibrary));
        }

        public override byte[] GetLiveImage()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Draws JPEG images in memory that show the read's plate text. CameraCustom leaves the width
    /// and height at 0, so they need positive values before drawing; the two camera subclasses set
    /// them in their constructors.
    /// </summary>
    public class CameraCustom : ImageModifier
    {
        /// <summary>
        /// The Jpeg quality used.
        /// </summary>
        [Category("Image Attributes")]
        [Description("The JPEG quality in generated images.")]
        public long JpegQuality { get { return iJpegQuality; } set { iJpegQuality = value; parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, value); } }
        /// <summary>
        /// Setting JpegQuality also rewrites the encoder parameter. This relies on the constructor
        /// having created parameters, which has happened by the time a serializer or caller sets
        /// the property.
        /// </summary>
        private long iJpegQuality = 25;

        /// <summary>
        /// libgdiplus cannot draw text on several threads at once, so every instance draws one at
        /// a time.
        /// </summary>
        private static readonly object drawLock = new object();

        /// <summary>
        /// The width of the generated image.
        /// </summary>
        [Category("Image Attributes")]
        [Description("The width of generated images.")]
        public int ImageWidth { get { return iImageWidth; } set { iImageWidth = value; } }
        private int iImageWidth;

        /// <summary>
        /// The height of the generated image.
        /// </summary>
        [Category("Image Attributes")]
        [Description("The height of generated images.")]
        public int ImageHeight { get { return iImageHeight; } set { iImageHeight = value; } }
        private int iImageHeight;

        /// <summary>
        /// The height of the generated overview image.
        /// </summary>
        [Category("Image Attributes")]
        [Description("The height of generated overview images.")]
        public int ImageOverviewHeight { get { return iImageOverviewHeight; } set { iImageOverviewHeight = value; } }
        private int iImageOverviewHeight;

        /// <summary>
        /// The width of the generated overview image.
        /// </summary>
        [Category("Image Attributes")]
        [Description("The width of generated overview images.")]
        public int ImageOverviewWidth { get { return iImageOverviewWidth; } set { iImageOverviewWidth = value; } }
        private int iImageOverviewWidth;

        /// <summary>
        /// Builds the one-entry encoder parameter set and looks up the JPEG codec by its MIME type.
        /// Both are reused for every image this instance saves.
        /// </summary>
        public CameraCustom()
        {
            parameters = new EncoderParameters(1);
            // The default quality; setting JpegQuality replaces it.
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, iJpegQuality);
            // FirstOrDefault gives null if no JPEG encoder is installed.
            encoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.MimeType == "image/jpeg");
        }

        public override byte[] GetOverviewImage(Read read)
        {
            // The overview uses a fixed 752×288 canvas, not ImageOverviewWidth/Height. The
            // rectangle starts at (5, 60) and is 742×218, so its corners are (5, 60) and (747,
            // 278), and the two lines are its diagonals.
            lock (drawLock)
            using (Image overview = new Bitmap(752, 288))
            {
                using (Graphics g = Graphics.FromImage(overview))
                using (Font font = new Font(FontFamily.GenericSansSerif, 12))
                using (Pen pen = new Pen(Brushes.Yellow, 3))
                {
                    g.DrawString("LPR emulator generated color image for plate " + read.Plate + ".", font, Brushes.White, new PointF(3, 3));
                    g.DrawLine(pen, x1Init / 2, y1Init, 747, 278);
                    g.DrawLine(pen, x1Init / 2, 278, 747, y1Init);
                    g.DrawRectangle(pen, x1Init / 2, y1Init, 742, 218);
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    overview.Save(ms, encoder, parameters);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The local x2 and y2 hide the fields of the same names used by GetLiveImage. Here they
        /// are the centre of the BW image.
        /// </summary>
        public override byte[] GetBWImage(Read read)
        {
            int x = ImageWidth;
            int y = ImageHeight;
            int x2 = x / 2;
            int y2 = y / 2;
            const int width = 300;
            const int height = 115;
            // Drawing and measuring happen under the shared lock, together with the JPEG encoding.
            lock (drawLock)
            using (Image img = new Bitmap(x, y))
            {
                using (Graphics g = System.Drawing.Graphics.FromImage(img))
                using (Font font = new Font(FontFamily.GenericSansSerif, 12))
                using (Font f = new Font(FontFamily.GenericSansSerif, 50, FontStyle.Bold))
                {
                    g.DrawString("LPR emulator generated BW image for plate " + read.Plate + ".", font, Brushes.White, new PointF(3, 3));
                    SizeF size = g.MeasureString(read.Plate, f);
                    // The white plate box is at least 300 wide and widens to fit the text plus 4.
                    // A plate whose text measures 400 gets a 404-wide box.
                    int realWidth = width;
                    if (size.Width + 4 > realWidth)
                    {
                        realWidth = (int)size.Width + 4;
                    }
                    // Blank plates and the markers N/R and ? get an empty location. Any other
                    // plate gets the box plus a 4-pixel margin on each side.
                    if (!string.IsNullOrWhiteSpace(read.Plate) && read.Plate != "N/R" && read.Plate != "?")
                    {
                        // Example: a 752×288 image and a 300-wide box give the centre (376, 144)
                        // and the location (222, 83, 308, 123). Here 115 / 2 is 57 because of
                        // integer division.
                        read.PlateLocation = new Read.CustomRectangle(x2 - (realWidth / 2) - 4, y2 - (height / 2) - 4, realWidth + 8, height + 8);
                    }
                    else
                    {
                        read.PlateLocation = new Read.CustomRectangle(0, 0, 0, 0);
                    }
                    // The box is centred on the image, and the text is centred on the same point
                    // using its measured size.
                    g.FillRectangle(Brushes.White, new Rectangle(x2 - (realWidth / 2), y2 - (height / 2), realWidth, height));
                    g.DrawString(read.Plate, f, Brushes.Black, new PointF(x2 - size.Width / 2, y2 - size.Height / 2));
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    img.Save(ms, encoder, parameters);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Corners of the animated box in GetLiveImage. They keep their values between calls, so
        /// each call draws the next frame.
        /// </summary>
        private float x1 = x1Init, y1 = y1Init, x2 = x2Init, y2 = y2Init;
        private const float x1Init = 10;
        private const float y1Init = 60;
        private const float x2Init = 630;
        private const float y2Init = 470;

        private const float xOffset = 15;
        private const float yOffset = 10;

        /// <summary>
        /// False at the start, so the first frames shrink the box.
        /// </summary>
        private bool dirGrow;

        /// <summary>
        /// Each call moves the corners 15 inwards in x and 10 in y, or outwards while growing,
        /// before drawing. Starting from 10..630, the box shrinks for 20 calls to x 310..330 (y
        /// 260..270), then grows for 20 calls back to x1 = 10, and the cycle repeats.
        /// </summary>
        public override byte[] GetLiveImage()
        {
            if(dirGrow)
            {
                x1 -= xOffset;
                x2 += xOffset;
                y1 -= yOffset;
                y2 += yOffset;
            }
            else
            {
                x1 += xOffset;
                x2 -= xOffset;
                y1 += yOffset;
                y2 -= yOffset;
            }

            // Checked after the move: the direction flips when the box is 30 or less wide, or when
            // x1 has come back to its starting value.
            if (x2 <= x1 + (xOffset * 2) || x1 <= x1Init)
            {
                dirGrow = !dirGrow;
            }

            // Drawn on the ImageOverviewWidth×ImageOverviewHeight canvas. The box's largest
            // extent, 10..630 by 60..470, fits the sizes both camera subclasses set.
            lock (drawLock)
            using (Image img = new Bitmap(ImageOverviewWidth, ImageOverviewHeight))
            {
                using (Graphics g = System.Drawing.Graphics.FromImage(img))
                using (Font font = new Font(FontFamily.GenericSansSerif, 12))
                {
                    g.DrawString("LPR emulator generated image.", font, Brushes.White, new PointF(3, 3));
                    // The pen is orange when the machine's local date falls on a Friday, and aqua
                    // otherwise.
                    using (var pen = new Pen(DateTime.Now.DayOfWeek == DayOfWeek.Friday ? Brushes.Orange : Brushes.Aqua, 3))
                    {
                        g.DrawLine(pen, x1, y1, x2, y2);
                        g.DrawLine(pen, x1, y2, x2, y1);
                        g.DrawRectangle(pen, x1, y1, x2 - x1, y2 - y1);
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    img.Save(ms, encoder, parameters);
                    return ms.ToArray();
                }
            }
        }


        /// <summary>
        /// Created in the constructor and shared by every image this instance saves. The
        /// JpegQuality setter replaces its single entry.
        /// </summary>
        private EncoderParameters parameters;
        private ImageCodecInfo encoder;
    }

    /// <summary>
    /// Camera preset: 752×288 plate images, 640×480 live images and one overview per read.
    /// </summary>
    public class CameraAD3FG : CameraCustom
    {
        public CameraAD3FG()
        {
            this.ImageWidth = 752;
            this.ImageHeight = 288;
            this.ImageOverviewWidth = 640;
            this.ImageOverviewHeight = 480;
            this.OverviewCount = 1;
        }
    }

    /// <summary>
    /// Camera preset: 336×288 plate images, 696×520 live images and one overview per read.
    /// </summary>
    public class CameraAD3FH : CameraCustom
    {
        public CameraAD3FH()
        {
            this.ImageWidth = 336;
            this.ImageHeight = 288;
            this.ImageOverviewWidth = 696;
            this.ImageOverviewHeight = 520;
            this.OverviewCount = 1;
        }
    }

    /// <summary>
    /// Base for modifiers that set a read's plate text and state.
    /// </summary>
    public abstract class ModifierPlate : Modifier
    {
        /// <summary>
        /// Serialized as a plate element whose text is the plate and whose state attribute is the
        /// state. As a struct, it is copied when returned from a list.
        /// </summary>
        public struct PlateState
        {
            /// <summary>
            /// Plate to simulate.
            /// </summary>
            [Category("Simulation")]
            [Description("Plate to simulate.")]
            [XmlText]
            public string Plate { get { return iPlate; } set { iPlate = value; } }
            private string iPlate;

            /// <summary>
            /// State to simulate.
            /// </summary>
            [Category("Simulation")]
            [Description("State to simulate.")]
            [XmlAttribute("state")]
            public string State { get { return iState; } set { iState = value; } }
            private string iState;
        }

        /// <summary>
        /// Gets a new plate state.
        /// </summary>
        public abstract PlateState GetPlate();

        public override void Process(IDableObject item)
        {
            if (item is Read || item is Alarm)
            {
                Read read = (item as Read) ?? (item as Alarm).Read;
                // GetPlate is called even when the read already has both values, so a sequential
                // list still advances.
                PlateState plateState = GetPlate();
                if (string.IsNullOrEmpty(read.Plate))
                {
                    read.Plate = plateState.Plate;
                }
                if (string.IsNullOrEmpty(read.State))
                {
                    read.State = plateState.State;
                }
            }
        }
    }

    /// <summary>
    /// Makes a new random plate for each read and leaves State null, so an empty State on the read
    /// stays unset.
    /// </summary>
    public class ModifierPlateRandom : ModifierPlate
    {
        /// <summary>
        /// Enable ambiguous.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to allow ambiguous plates.")]
        public bool EnableAmbiguous { get { return iEnableAmbiguous; } set { iEnableAmbiguous = value; } }
        private bool iEnableAmbiguous = true;

        public override PlateState GetPlate()
        {
            return new PlateState()
            {
                Plate = LPREmulator.RandomPlate(iEnableAmbiguous, VehicleSimulator.GetRandom()),
                State = null,
            };
        }
    }

    /// <summary>
    /// Supplies plates from a configured list, either in order or at random.
    /// </summary>
    public class ModifierPlateList : ModifierPlate
    {
        /// <summary>
        /// List of plates to simulate.
        /// </summary>
        [Category("Simulation")]
        [Description("List of plates to simulate.")]
        [XmlArrayItem("plate")]
        public List<PlateState> Plates { get { return iPlates; } set { iPlates = value; } }
        private List<PlateState> iPlates = new List<PlateState>();

        /// <summary>
        /// Set to true to repeat the list of items.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to repeat the list of items.")]
        public bool RepeatItems { get { return iRepeatItems; } set { iRepeatItems = value; } }
        private bool iRepeatItems = true;

        /// <summary>
        /// Randomizes.
        /// </summary>
        [Category("Simulation")]
        [Description("Set to true to select randomly from list.")]
        public bool Randomize { get { return iRandomize; } set { iRandomize = value; } }
        private bool iRandomize = false;

        /// <summary>
        /// Shared pick counter. Initialize sets it to -1 so that the first Interlocked.Increment
        /// returns 0.
        /// </summary>
        private volatile int i;

        public override void Initialize(VehicleSimulator parent)
        {
            if (iPlates.Count == 0)
            {
                throw new InvalidDataException("ModifierPlateList must have at least 1 plate.");
            }
            i = -1;
        }

        /// <summary>
        /// Same selection as ModifierSiteList.GetSite. When the list runs out with RepeatItems
        /// false, EndOfStreamException is thrown.
        /// </summary>
        public override PlateState GetPlate()
        {
            if (iRandomize)
            {
                return iPlates[VehicleSimulator.GetRandom().Next(iPlates.Count)];
            }
            else
            {
                int selected = System.Threading.Interlocked.Increment(ref i);
                if (selected >= iPlates.Count && !iRepeatItems)
                {
                    throw new EndOfStreamException();
                }
                // The cast to uint keeps the index non-negative if the counter wraps. With 2
                // plates, selected values 0,1,2 give indexes 0,1,0.
                return iPlates[(int)((uint)selected % iPlates.Count)];
            }
        }
    }

}
