/*
 * Deserializes VehicleSimulator modules from XML as the service would, runs them, and collects the
 * items sent on their Plates pin to check what each modifier writes into reads and alarms. A
 * static constructor prepares a temporary folder shared by all tests, holding two JPEGs and a site
 * database; the folder is removed when the app domain unloads. Script builds one script element.
 * Run wraps the body in a uniquely named Module with one job and either takes a fixed number of
 * items or waits for the simulator to stop or fail. Other tests time the real and simulated
 * clocks, read configuration errors from log4net, and run the whole service through RunLPRCore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using log4net.Appender;
using LPRCore;
using LPRCore.Properties;
using LPRCore.Simulator.Devices;
using Xunit;

namespace SimulatorTests
{
    /// <summary>
    /// The simulator read from configuration XML as Service reads a module, its items taken from
    /// its Plates pin.
    /// </summary>
    public class SimulatorTests
    {
        /// <summary>
        /// Root name Module, with VehicleSimulator as an extra type, lets
        /// xsi:type='VehicleSimulator' on the root choose the simulator. The one serializer is
        /// shared by every test.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Module), null, new[] { typeof(VehicleSimulator) }, new XmlRootAttribute("Module"), null);
        /// <summary>
        /// The N format gives a GUID without hyphens, so every test run gets its own folder.
        /// </summary>
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "simtests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Cam and Cam2 both have SiteTypeId 3 and a ParentId. Lot has neither, and Cam2 has no
        /// domain attribute. The site cases expect the parent's ID on camera items and no domain on
        /// Cam South items.
        /// </summary>
        private const string Cam = "<lpr:site id='22222222-2222-2222-2222-222222222222' domain='7'><lpr:SiteName>Cam North</lpr:SiteName><lpr:SiteTypeId>3</lpr:SiteTypeId><lpr:ParentId>11111111-1111-1111-1111-111111111111</lpr:ParentId></lpr:site>";
        private const string Lot = "<lpr:site id='33333333-3333-3333-3333-333333333333' domain='8'><lpr:SiteName>Lot</lpr:SiteName><lpr:SiteTypeId>1</lpr:SiteTypeId></lpr:site>";
        private const string Cam2 = "<lpr:site id='55555555-5555-5555-5555-555555555555'><lpr:SiteName>Cam South</lpr:SiteName><lpr:SiteTypeId>3</lpr:SiteTypeId><lpr:ParentId>11111111-1111-1111-1111-111111111111</lpr:ParentId></lpr:site>";
        /// <summary>
        /// Db and Plates stay unclosed so that a case can append elements such as RepeatItems or
        /// Randomize before writing the closing Modifier tag.
        /// </summary>
        private const string Db = "<Modifier xsi:type='ModifierSiteDB'><Buffer><Path>{dir}/sites.xml</Path></Buffer>";
        private const string Plates = "<Modifier xsi:type='ModifierPlateList'><Plates><plate state='CA'>AAA111</plate><plate state='NY'>BBB222</plate><plate>CCC333</plate></Plates>";
        private const string Abc = "<Modifier xsi:type='ModifierPlateList'><Plates><plate>ABC123</plate></Plates></Modifier>";
        private const string Route = "<Modifier xsi:type='ModifierGPSMovement'><GPSes><lpr:gps lat='45.0' long='-75.0' /><lpr:gps lat='45.1' long='-75.0' /><lpr:gps lat='45.1' long='-74.9' /></GPSes>";
        private const string Fast = "<Modifier xsi:type='ModifierCaptureRate'><MaxCaptureRate>20</MaxCaptureRate></Modifier>";
        /// <summary>
        /// A format string of 1440 entries, one per minute of the day. string.Format fills every
        /// entry with the same multiplier, for example 5 or 0.5.
        /// </summary>
        private static readonly string Profile = "<ProfileMultipliers>" + string.Concat(Enumerable.Repeat("<m>{0}</m>", 1440)) + "</ProfileMultipliers>";

        static SimulatorTests()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(Dir, true);
            Directory.CreateDirectory(Path.Combine(Dir, "bw"));
            Directory.CreateDirectory(Path.Combine(Dir, "color"));
            // The bw and color images differ in size, 20x10 against 40x30. The folder-image case
            // tells the plate image from the overview images by those sizes.
            using (var b = new Bitmap(20, 10)) b.Save(Path.Combine(Dir, "bw", "a.jpg"), ImageFormat.Jpeg);
            using (var b = new Bitmap(40, 30)) b.Save(Path.Combine(Dir, "color", "c.jpg"), ImageFormat.Jpeg);
            // The database file holds the same three sites as the constants, followed by an empty
            // read element.
            File.WriteAllText(Path.Combine(Dir, "sites.xml"), "<Items xmlns:lpr='valnovel:lprcore'>" + Cam + Lot + Cam2 + "<lpr:read /></Items>");
        }

        /// <summary>
        /// By default the items are a read with class car and an alarm wrapping a read, so each
        /// modifier is checked on both kinds. They repeat, so the items keep coming until Run has
        /// enough.
        /// </summary>
        private static string Script(string modifiers, string items = "<lpr:read><lpr:Class>car</lpr:Class></lpr:read><lpr:alarm><lpr:read /></lpr:alarm>", bool repeat = true)
        {
            return "<Script><Items>" + items + "</Items><RepeatItems>" + (repeat ? "true" : "false") + "</RepeatItems><Modifiers>" + modifiers + "</Modifiers></Script>";
        }

        /// <summary>
        /// Starts a simulator of the body; takes count items, or with count -1 waits for it to end
        /// by itself and takes all it sent.
        /// </summary>
        private static List<IDableObject> Run(string body, int count, out VehicleSimulator sim)
        {
            // The {dir} placeholder is replaced with the temporary folder. The unique Name lets
            // BadConfigurationEndsInError pick this simulator's log events out of the root logger.
            string xml = "<Module xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:lpr='valnovel:lprcore' xsi:type='VehicleSimulator' Name='Sim" + Guid.NewGuid().ToString("N") + "'>" + body.Replace("{dir}", Dir) + "<JobCount>1</JobCount></Module>";
            var s = sim = (VehicleSimulator)Serializer.Deserialize(new StringReader(xml));
            var items = new BlockingCollection<IDableObject>();
            // Everything the Plates pin sends is added to a blocking collection that the test
            // thread drains.
            sim.OutputPins["Plates"].Connect(new InputPin((Action<IDableObject>)items.Add));
            sim.Start();
            try
            {
                var got = new List<IDableObject>();
                IDableObject item;
                while (got.Count < count && items.TryTake(out item, 10000)) got.Add(item);
                // With a count, all items must have arrived. With -1, the simulator must reach
                // Stopped or Error on its own within 10 seconds, and everything still queued is
                // returned.
                Assert.True(count < 0 ? SpinWait.SpinUntil(() => s.State == Module.States.Stopped || s.State == Module.States.Error, 10000) : got.Count == count, "timed out");
                s.Stop();
                return count < 0 ? items.ToList() : got;
            }
            finally
            {
                // Stop runs again here so that a failed assertion still stops the simulator; on
                // success it is the second call.
                s.Stop();
            }
        }

        [Theory]
        [InlineData("<Modifier xsi:type='ModifierTimestamp'><StartTimeStamp>2020-01-01T00:00:00Z</StartTimeStamp></Modifier>", "<TimeStamp>2020-01-01T00:00:0", "<TimeStamp>2020-01-01T00:00:0.*<AlarmTime>2020-01-01T00:00:0")]
        [InlineData(Plates + "</Modifier>", "<Plate>AAA111</Plate><State>CA</State>", "<Plate>BBB222</Plate><State>NY</State>", "<Plate>CCC333</Plate><TimeStamp>")]
        [InlineData(Plates + "<Randomize>true</Randomize></Modifier>", "<Plate>(AAA111|BBB222|CCC333)</Plate>")]
        [InlineData("<Modifier xsi:type='ModifierPlateRandom'><EnableAmbiguous>false</EnableAmbiguous></Modifier>", "<Plate>[0-9A-Z]{3,7}</Plate>")]
        [InlineData("<Modifier xsi:type='ModifierSiteList'><Sites>" + Cam + Lot + "</Sites></Modifier>", "site=\"1111[-1]*\" domain=\"7\".*<Camera>Cam North</Camera><CameraSiteId>2222", "site=\"3333[-3]*\" domain=\"8\"(?!.*<Camera>)")]
        [InlineData(Db + "</Modifier>", "site=\"1111[-1]*\" domain=\"7\".*<Camera>Cam North</Camera>", "site=\"1111[-1]*\" (?!domain).*<Camera>Cam South</Camera><CameraSiteId>5555")]
        [InlineData("<Modifier xsi:type='ModifierGPSList'><GPSes><lpr:gps lat='45.0' long='-75.0' errorradius='3' /><lpr:gps lat='45.1' long='-75.0' /></GPSes></Modifier>", "<Position lat=\"45\" long=\"-75\" errorradius=\"3\"", "<Position lat=\"45.1\" long=\"-75\" ")]
        [InlineData(Route + "<Speed>360</Speed></Modifier>", "<Position lat=\"45\\.00\\d+\" long=\"-75\" [^>]*><TimeStamp>[^<]*</TimeStamp><Velocity north=\"360\" east=\"[^\"]*E-")]
        [InlineData("<Modifier xsi:type='ImageModifierFolder'><OverviewCount>2</OverviewCount><ImageLibrary>{dir}/bw/*.jpg</ImageLibrary><ImageLibraryColor>{dir}/color/*.jpg</ImageLibraryColor></Modifier>", "<ImageData>\\d+ bytes jpeg 20x10</ImageData>.*<OverviewImages>(<snapshot[^>]*><ImageData>\\d+ bytes jpeg 40x30</ImageData></snapshot>){2}</")]
        [InlineData("<Modifier xsi:type='ImageModifierSingle'><Plate>AQID</Plate><Overview>AQIDBA==</Overview></Modifier>", "<ImageData>3 bytes</ImageData>.*<OverviewImages><snapshot[^>]*><ImageData>4 bytes</ImageData></snapshot></")]
        [InlineData("<Modifier xsi:type='ImageModifierSingle'><Plate>AQID</Plate><Overview>AQIDBA==</Overview></Modifier><Modifier xsi:type='ImageModifierRandom'><PlateSize>100</PlateSize><OverviewSize>200</OverviewSize></Modifier>", "<ImageData>3 bytes</ImageData>.*<OverviewImages><snapshot[^>]*><ImageData>4 bytes</ImageData></snapshot></")]
        [InlineData("<Modifier xsi:type='ImageModifierRandom'><OverviewCount>3</OverviewCount><PlateSize>100</PlateSize><OverviewSize>200</OverviewSize></Modifier>", "<ImageData>100 bytes</ImageData>.*<OverviewImages>(<snapshot[^>]*><ImageData>200 bytes</ImageData></snapshot>){3}</")]
        [InlineData(Abc + "<Modifier xsi:type='CameraCustom'><ImageWidth>400</ImageWidth><ImageHeight>200</ImageHeight><ImageOverviewHeight>240</ImageOverviewHeight><ImageOverviewWidth>320</ImageOverviewWidth><OverviewCount>2</OverviewCount></Modifier>", "<ImageData>\\d+ bytes jpeg 400x200</ImageData>.*<PlateLocation x=\"46\" y=\"39\" width=\"308\" height=\"123\" /><OverviewImages>(<snapshot[^>]*><ImageData>\\d+ bytes jpeg \\d+x\\d+</ImageData></snapshot>){2}</")]
        [InlineData(Abc + "<Modifier xsi:type='CameraAD3FG' />", "<ImageData>\\d+ bytes jpeg 752x288</ImageData>.*<PlateLocation x=\"222\" y=\"83\" width=\"308\" height=\"123\" /><OverviewImages><snapshot[^>]*><ImageData>\\d+ bytes jpeg \\d+x\\d+</ImageData></snapshot></")]
        [InlineData(Abc + "<Modifier xsi:type='CameraAD3FH' />", "<ImageData>\\d+ bytes jpeg 336x288</ImageData>.*<PlateLocation x=\"14\" y=\"83\" width=\"308\" height=\"123\" /><OverviewImages><snapshot[^>]*><ImageData>\\d+ bytes jpeg \\d+x\\d+</ImageData></snapshot></")]
        public void ModifierFillsEveryItem(string modifiers, params string[] expected)
        {
            VehicleSimulator sim;
            // Each pattern is matched twice, and the patterns cycle by index. With the three-plate
            // list, six items are taken: items 0 and 3 must show AAA111, items 1 and 4 BBB222, and
            // items 2 and 5 CCC333, across alternating reads and alarms.
            var items = Run(Script(modifiers), 2 * expected.Length, out sim);

            for (int i = 0; i < items.Count; i++)
            {
                Assert.Matches(expected[i % expected.Length], ItemProbe.Describe(items[i]));
            }
        }

        [Fact]
        public void CameraCustomEncodesAtItsJpegQuality()
        {
            VehicleSimulator sim;
            // Takes the first item, which is the script's read, and measures its plate JPEG. A
            // quality of 5 must give fewer bytes than a quality of 90.
            Func<int, int> size = quality => ((Read)Run(Script(Abc + "<Modifier xsi:type='CameraAD3FG'><JpegQuality>" + quality + "</JpegQuality></Modifier>"), 1, out sim)[0]).ImageData.Length;
            Assert.True(size(5) < size(90));
        }

        [Theory]
        [InlineData(Plates + "<RepeatItems>false</RepeatItems></Modifier>", 3, "CCC333")]
        [InlineData(Db + "<RepeatItems>false</RepeatItems></Modifier>", 2, "Cam South")]
        [InlineData(Fast + Route + "<Speed>3600</Speed><RepeatItems>false</RepeatItems></Modifier>", -1, "lat=\"45.1\" long=\"-74\\.9(0\\d*|1\\d*)?\"")]
        [InlineData(Fast + "<Modifier xsi:type='ModifierTimestamp'><StartTimeStamp>2020-01-01T00:00:00Z</StartTimeStamp><StopTimeStamp>2020-01-01T00:00:05Z</StopTimeStamp></Modifier>", -1, "<TimeStamp>2020-01-01T00:00:05")]
        [InlineData(Fast + "<Modifier xsi:type='ModifierTimestamp'><StartOffset>-1.00:00:00</StartOffset><StopOffset>-23:59:55</StopOffset></Modifier>", -1, "<TimeStamp>{yesterday}T")]
        public void EndOfListRouteOrStopDateEndsTheSimulation(string modifiers, int count, string last)
        {
            VehicleSimulator sim;
            var items = Run(Script(modifiers), -1, out sim);

            Assert.True(count < 0 ? items.Count > 5 : items.Count == count, items.Count + " items");
            // The offsets of minus one day and minus 23:59:55 cover five seconds of yesterday, so
            // {yesterday} becomes the local date one day back.
            Assert.Matches(last.Replace("{yesterday}", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd")), ItemProbe.Describe(items.Last()));
        }

        [Theory]
        [InlineData("Restart", "ABABA")]
        [InlineData("Wait", "AB")]
        public void OnCompletionRestartsOrWaits(string completion, string plates)
        {
            VehicleSimulator sim;
            // Each script sends one read and does not repeat. Restart must cycle A and B until
            // five items are taken. Wait must send AB once and then stop by itself, which Run
            // waits for with -1.
            var items = Run(Script("", "<lpr:read><lpr:Plate>A</lpr:Plate></lpr:read>", false) + Script("", "<lpr:read><lpr:Plate>B</lpr:Plate></lpr:read>", false) + "<OnCompletion>" + completion + "</OnCompletion>", completion == "Wait" ? -1 : plates.Length, out sim);
            Assert.Equal(plates, string.Concat(items.Select(i => ((Read)i).Plate)));
            Assert.Equal(Module.States.Stopped, sim.State);
        }

        [Theory]
        [InlineData("<Modifier xsi:type='ModifierWriteRate'><MaxWriteRate>200</MaxWriteRate></Modifier>", 150)]
        [InlineData("<Modifier xsi:type='ModifierWriteRate'><MaxWriteRate>40</MaxWriteRate>{5}</Modifier>", 250)]
        public void WriteRateHoldsItemsToTheRealClock(string modifier, int count)
        {
            // 200 items a second: the flat rate lets the first through after one real second, a
            // profile at each tick of the wall clock's seconds, so its 250th item after two ticks.
            VehicleSimulator sim;
            var watch = Stopwatch.StartNew();
            // A multiplier of 5 on a MaxWriteRate of 40 gives the same 200 items a second as the
            // flat case.
            Run(Script(modifier.Replace("{5}", string.Format(Profile, 5))), count, out sim);
            Assert.InRange(watch.ElapsedMilliseconds, 900, 2600);
        }

        [Theory]
        [InlineData("<Modifier xsi:type='ModifierCaptureRate'><MaxCaptureRate>20</MaxCaptureRate></Modifier>")]
        [InlineData("<Modifier xsi:type='ModifierCaptureRate'><MaxCaptureRate>40</MaxCaptureRate>{0.5}</Modifier>")]
        public void CaptureRateAdvancesTheSimulatedClock(string modifier)
        {
            VehicleSimulator sim;
            // A timestamp modifier with no settings is added so items carry times; alarms are
            // grouped by their inner read's time. 300 items over distinct simulated seconds must
            // average 15 to 25 per second, around 20 from either 20 or 40 × 0.5.
            var items = Run(Script(modifier.Replace("{0.5}", string.Format(Profile, 0.5)) + "<Modifier xsi:type='ModifierTimestamp' />"), 300, out sim);
            var seconds = items.GroupBy(i => ((i as Read) ?? ((Alarm)i).Read).TimeStamp).ToList();
            Assert.InRange(items.Count / (double)seconds.Count, 15, 25);
        }

        [Fact]
        public void ProfileRateFollowsTheMultiplierOfEachMinute()
        {
            // Three reads a simulated second, doubled in minute 10:00: minute 10:01 asks for 180.
            VehicleSimulator sim;
            // Minute 600 of the day is 10:00, the only entry set to 2.
            string profile = "<ProfileMultipliers>" + string.Concat(Enumerable.Range(0, 1440).Select(m => m == 600 ? "<m>2</m>" : "<m>1</m>")) + "</ProfileMultipliers>";
            // The window runs from 10:00:50 to 10:02:10, so the whole of minute 10:01 is
            // simulated. Only items stamped 10:01 are counted, within 170 to 190.
            var items = Run(Script("<Modifier xsi:type='ModifierTimestamp'><StartTimeStamp>2020-01-02T10:00:50</StartTimeStamp><StopTimeStamp>2020-01-02T10:02:10</StopTimeStamp></Modifier>"
                + "<Modifier xsi:type='ModifierCaptureRate'><MaxCaptureRate>3</MaxCaptureRate>" + profile + "</Modifier>", "<lpr:read />"), -1, out sim);
            Assert.InRange(items.Count(i => ((Read)i).TimeStamp.ToString("HH:mm") == "10:01"), 170, 190);
        }

        [Theory]
        [InlineData("<OnCompletion>Wait</OnCompletion>", "Must have a least one script.")]
        [InlineData("<Modifier xsi:type='ModifierPlateList' />", "ModifierPlateList must have at least 1 plate.")]
        [InlineData("<Modifier xsi:type='ModifierSiteList' />", "ModifierSiteList must have at least 1 site.")]
        [InlineData("<Modifier xsi:type='ModifierGPSList' />", "ModifierGPSList must have at least 1 gps.")]
        [InlineData("<Modifier xsi:type='ModifierGPSMovement'><GPSes><lpr:gps lat='1' long='1' /></GPSes></Modifier>", "ModifierGPSMovement must have at least 2 coordinates.")]
        [InlineData("<Modifier xsi:type='ModifierTimestamp'><StartTimeStamp>2020-01-01T00:00:00Z</StartTimeStamp><StartOffset>01:00:00</StartOffset></Modifier>", "Cannot specify both StartTimeStamp and StartOffset.")]
        [InlineData("<Modifier xsi:type='ModifierTimestamp'><StopTimeStamp>2020-01-01T00:00:00Z</StopTimeStamp><StopOffset>01:00:00</StopOffset></Modifier>", "Cannot specify both StopTimeStamp and StopOffset.")]
        [InlineData("<Modifier xsi:type='ModifierCaptureRate'><MaxCaptureRate>1</MaxCaptureRate><ProfileMultipliers><m>1</m></ProfileMultipliers></Modifier>", "Profile must contain 1440 entries.")]
        [InlineData("<Modifier xsi:type='ModifierSiteList'><Sites><lpr:site><lpr:SiteTypeId>3</lpr:SiteTypeId></lpr:site></Sites></Modifier>", "For cameras, there must be a parent site ID.")]
        [InlineData("<Modifier xsi:type='ModifierSiteDB' />", "ModifierSiteDB does not have a buffer defined.")]
        public void BadConfigurationEndsInError(string modifiers, string message)
        {
            // Errors can be logged by the simulator rather than thrown, so a memory appender on
            // the root logger collects them during the run.
            var events = new MemoryAppender();
            Log4NetUtils.AddAppender(Log4NetUtils.GetRootLogger(), events);
            VehicleSimulator sim = null;
            List<IDableObject> items = null;
            // The OnCompletion case is passed as the body as it stands, with no Script, so the
            // simulator has no script at all. A throw from Start or from Run's timeout assertion
            // is recorded rather than failing the test.
            var thrown = Record.Exception(() => items = Run(modifiers.StartsWith("<On") ? modifiers : Script(modifiers), -1, out sim));

            Log4NetUtils.GetRootLogger().RemoveAppender(events);
            // The message is looked for in the exception if one was thrown, otherwise in this
            // simulator's logged messages.
            Assert.Contains(message, thrown?.Message ?? string.Join("\n", events.GetEvents().Where(e => e.LoggerName == sim.Name).Select(e => e.RenderedMessage)));
            Assert.Equal(Module.States.Error, sim.State);
            // items is still null when Run threw.
            Assert.Empty(items ?? new List<IDableObject>());
        }

        /// <summary>
        /// Runs LPRCore on a configuration of the simulator's body with its pins connected to an
        /// ItemProbe; returns what it printed once it exits with 0.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> RunLPRCore(string name, string simulator)
        {
            // The configuration goes into the shared folder and is deleted with it.
            string config = Path.Combine(Dir, name + ".xml");
            // The probe module and the simulator are wired through both the Plates and Trigger
            // pins, and the override admits the test plug-in.
            File.WriteAllText(config, "<LPRCore xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:lpr='valnovel:lprcore'><CompatibilityOverride Plugin='Tests' Version='2.0.0.0' />"
                + "<Module xsi:type='ItemProbe' Name='Probe' /><Module xsi:type='VehicleSimulator' Name='Sim'>" + simulator + "</Module>"
                + "<Connection From='Sim.Plates' To='Probe.Plates' /><Connection From='Sim.Trigger' To='Probe.Trigger' /></LPRCore>");
            var psi = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Service).Assembly.CodeBase).LocalPath + "\" \"" + config + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Standard output is read asynchronously before the wait, so the child cannot
                // block on a full pipe.
                var output = p.StandardOutput.ReadToEndAsync();
                bool exited = p.WaitForExit(30000);
                // The process is killed before the assertion so that a hung service does not
                // outlive the test.
                if (!exited) p.Kill();
                Assert.True(exited, "LPRCore did not exit");
                Assert.Equal(0, p.ExitCode);
                return await output;
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task LPRCoreRunsTheSimulatorIntoAModuleUntilShutdown()
        {
            // B waits a second in its write rate after the queue is empty, and still arrives before
            // the simulation finishes.
            string output = await RunLPRCore("shutdown", Script("<Modifier xsi:type='ModifierWriteRate'><MaxWriteRate>2</MaxWriteRate></Modifier><Modifier xsi:type='ImageModifierSingle'><Plate>AQID</Plate><Overview>AQIDBA==</Overview></Modifier>",
                    "<lpr:read><lpr:Plate>A</lpr:Plate><lpr:Class>car</lpr:Class><lpr:Speed>42.7</lpr:Speed></lpr:read><lpr:read><lpr:Plate>B</lpr:Plate></lpr:read>", false)
                + "<OnCompletion>Shutdown</OnCompletion><JobCount>1</JobCount>");
            // Each read must appear after its trigger line, taking class and speed from the read
            // or empty and -1 if it has none. The single-image modifier supplies 3- and 4-byte
            // images, and the shutdown message must come last.
            Assert.Matches("(?s)Trigger True,car,42.*<Plate>A</Plate>.*Trigger True,,-1.*<ImageData>3 bytes</ImageData><Plate>B</Plate>.*<ImageData>4 bytes</ImageData>.*Simulation finished\\.", output);
        }

        [Fact]
        public async System.Threading.Tasks.Task LPRCoreRunsSeveralWorkersDrawingCameraImages()
        {
            // libgdiplus crashes when several threads draw text at once.
            string output = await RunLPRCore("workers", Script("<Modifier xsi:type='ModifierPlateRandom' /><Modifier xsi:type='CameraAD3FG' />", string.Concat(Enumerable.Repeat("<lpr:read />", 40)), false)
                + "<OnCompletion>Shutdown</OnCompletion><JobCount>4</JobCount>");
            Assert.Equal(40, Regex.Matches(output, "<ImageData>\\d+ bytes jpeg 752x288</ImageData><Plate>").Count);
        }
    }
}
