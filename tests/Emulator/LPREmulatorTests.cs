/*
 * Tests of the camera emulator that answers Con2Ltba requests. One test starts the whole service
 * under mono with a simulator feeding the camera, and stops it with SIGINT. The others build a
 * camera from module XML through Run, push reads into its Plate pin and query it with an
 * EmulatorClient. Each camera takes its address from EmulatorClient.NextCamera, and Transit and
 * SetOn wrap the two requests most tests need.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using LPRCore;
using LPRCore.Properties;
using LPRCore.Protocols.Con2Ltba;
using LPRCore.Simulator.Devices;
using Xunit;

namespace Tests.Emulator
{
	/// <summary>
	/// The emulated camera on TCP 1002 and UDP 2001 of a loopback address; the tests run one after
	/// another.
	/// </summary>
	[Collection("Emulator ports")]
	public class LPREmulatorTests
	{
		const string Xsi = "xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'";

		static bool IsJpeg(byte[] image)
		{
			return image != null && image.Length > 2 && image[0] == 0xFF && image[1] == 0xD8;
		}

		[Fact]
		public void SimulatorFeedsTheCameraInLPRCoreAndSigintEndsIt()
		{
			string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
			// The simulator script holds one read with confidence 90 and speed 50, restarts on
			// completion so reads keep coming, and is wired from Simulator.Plates to Camera.Plate.
			File.WriteAllText(config, "<LPRCore " + Xsi + " xmlns:lpr='valnovel:lprcore'><CompatibilityOverride Plugin='Tests' Version='2.0.0.0' />" +
				"<Module xsi:type='VehicleSimulator' Name='Simulator'><Script><Items><lpr:read><lpr:Confidence>90</lpr:Confidence><lpr:Speed>50</lpr:Speed></lpr:read></Items>" +
				"<Modifiers><Modifier xsi:type='ModifierTimestamp' /><Modifier xsi:type='ModifierWriteRate'><MaxWriteRate>5</MaxWriteRate></Modifier>" +
				"<Modifier xsi:type='ModifierPlateRandom' /><Modifier xsi:type='CameraAD3FG' /></Modifiers></Script><OnCompletion>Restart</OnCompletion><JobCount>1</JobCount></Module>" +
				"<Module xsi:type='LPREmulator' Name='Camera'><Address>" + EmulatorClient.NextCamera() + "</Address></Module><Connection From='Simulator.Plates' To='Camera.Plate' /></LPRCore>");
			var output = new StringBuilder();
			var psi = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Service).Assembly.CodeBase).LocalPath + "\" \"" + config + "\"")
			{
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			};
			using (var p = Process.Start(psi))
			{
				// Both output streams are collected into one builder under a lock, since their
				// handlers run on other threads.
				DataReceivedEventHandler add = (s, e) => { lock (output) output.AppendLine(e.Data); };
				p.OutputDataReceived += add;
				p.ErrorDataReceived += add;
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				try
				{
					Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains("LPRCore started"); }, 30000), output.ToString());
					using (var client = new EmulatorClient())
					{
						// The camera starts Off, which drops incoming reads, so it is turned On
						// before reads are awaited; the year set by the clock comes back in the
						// read.
						Assert.Equal(CameraStatus.Off, ((CON2LTBA_GETSTATUSFPM_CMD_R)client.Request(new CON2LTBA_GETSTATUSFPM_CMD_T())).status);
						Assert.IsType<CON2LTBA_SETSTATUSFPM_CMD_R>(client.Request(new CON2LTBA_SETSTATUSFPM_CMD_T { status = CameraStatus.On }));
						Assert.Equal(CameraStatus.On, ((CON2LTBA_GETSTATUSFPM_CMD_R)client.Request(new CON2LTBA_GETSTATUSFPM_CMD_T())).status);
						Assert.IsType<CON2LTBA_CLOCKSET_CMD_R>(client.Request(new CON2LTBA_CLOCKSET_CMD_T { time = new DateTime(2030, 6, 1) }));

						CON2LTBA_TRANSITGET_CMD_R read;
						// Polls up to 51 times, 300 ms apart, since the simulated read may not be
						// queued yet.
						for (int i = 0; (read = Transit(client)).result != TransitResult.Success && i < 50; i++)
							Thread.Sleep(300);
						Assert.Equal(TransitResult.Success, read.result);
						Assert.NotEmpty(read.ocr_result);
						Assert.Equal(new[] { 90, 50, 2030 }, new[] { read.plate_confidence, read.vehicle_speed, read.datetime.Year });
						Assert.Equal(new[] { 0, 1 }, read.images.Select(i => i.img_index));
						Assert.All(read.images, i => Assert.True(IsJpeg(i.Image)));
						Assert.True(read.images[0].plate_location.Width > 0);

						Assert.True(IsJpeg(((CON2LTBA_GETLIVEIMAGE_CMD_R)client.Request(new CON2LTBA_GETLIVEIMAGE_CMD_T())).images.Single().Image));

						// Discovery is sent as 80 '?' bytes; the XML reply's MWP Server item must
						// give this camera's address.
						var request = Enumerable.Repeat((byte)'?', 80).ToArray();
						var camera = XDocument.Parse(EmulatorClient.Discover(request)).Root;
						Assert.Equal("CameraXML", camera.Name.LocalName);
						Assert.Equal(EmulatorClient.Camera.ToString(), camera.Descendants("Item").Single(i => (string)i.Attribute("Name") == "MWP Server").Attribute("Value").Value);

						// Stopped while a host is connected and after a discovery: both workers must end.
						Process.Start("kill", "-INT " + p.Id).WaitForExit();
						Assert.True(p.WaitForExit(20000), "LPRCore did not exit: " + output);
						// After the timed wait succeeds, the parameterless WaitForExit also waits
						// for the redirected output handlers to finish, so the output is complete.
						p.WaitForExit();
						Assert.Equal(0, p.ExitCode);
					}
				}
				finally
				{
					// Killed on any failure so no stray process keeps the emulator's ports.
					if (!p.HasExited)
						p.Kill();
					File.Delete(config);
				}
			}
		}

		/// <summary>
		/// Creates the camera from configuration XML the way Service does, starts it, runs the body
		/// with a connected host and the camera's Plate pin, then stops the camera.
		/// </summary>
		static void Run(string settings, Action<EmulatorClient, OutputPin> body)
		{
			// LPREmulator is an extra type and the root is named Module, so xsi:type in the text
			// decides the concrete type.
			var serializer = new XmlSerializer(typeof(Module), null, new[] { typeof(LPREmulator) }, new XmlRootAttribute("Module"), null);
			var camera = (LPREmulator)serializer.Deserialize(new StringReader("<Module " + Xsi + " xsi:type='LPREmulator' Name='Camera'><Address>" + EmulatorClient.NextCamera() + "</Address>" + settings + "</Module>"));
			var plates = new OutputPin();
			plates.Connect(camera.InputPins["Plate"]);
			camera.Start();
			try
			{
				using (var client = new EmulatorClient())
					body(client, plates);
			}
			finally
			{
				// Stop runs on a task with a 10 s limit, so a hung stop fails the test instead of
				// blocking the serial collection.
				Assert.True(Task.Run(() => camera.Stop()).Wait(10000), "the camera did not stop");
			}
		}

		static Read NewRead(string plate, DateTimeOffset time, string camera = null)
		{
			return new Read { Plate = plate, Camera = camera, TimeStamp = time, ImageData = new byte[] { 1 }, PlateLocation = new Read.CustomRectangle(1, 2, 3, 4) };
		}

		static CON2LTBA_TRANSITGET_CMD_R Transit(EmulatorClient client)
		{
			return (CON2LTBA_TRANSITGET_CMD_R)client.Request(new CON2LTBA_TRANSITGET_CMD_T());
		}

		static void SetOn(EmulatorClient client)
		{
			Assert.NotNull(client.Request(new CON2LTBA_SETSTATUSFPM_CMD_T { status = CameraStatus.On }));
		}

		[Fact]
		public void ReaderOffDropsTheReadAndAnEmptyQueueAnswersNoPlates()
		{
			Run("", (client, plates) =>
			{
				plates.Invoke(NewRead("OFF1", DateTimeOffset.Now));
				// While Off, the read is dropped and the transit request gets no answer within a
				// second; after SetOn the queue is empty.
				Assert.Null(client.Request(new CON2LTBA_TRANSITGET_CMD_T(), 1000));
				SetOn(client);
				Assert.Equal(TransitResult.NoPlatesAvailable, Transit(client).result);
			});
		}

		[Fact]
		public void QueueHoldsMaxQueueSizeReadsForThisCamera()
		{
			// Worked: X is for another camera and ignored; A (named Camera) and B (no camera) fill
			// the two places; C is dropped because the queue is full, so only A and B come out.
			Run("<MaxQueueSize>2</MaxQueueSize>", (client, plates) =>
			{
				SetOn(client);
				foreach (var read in new[] { NewRead("X", DateTimeOffset.Now, "OtherCamera"), NewRead("A", DateTimeOffset.Now, "Camera"), NewRead("B", DateTimeOffset.Now), NewRead("C", DateTimeOffset.Now) })
					plates.Invoke(read);
				Assert.Equal(new[] { "A", "B" }, new[] { Transit(client).ocr_result, Transit(client).ocr_result });
				Assert.Equal(TransitResult.NoPlatesAvailable, Transit(client).result);
			});
		}

		[Theory]
		[InlineData(true, true, "2030-06-01T12:00:00")]
		[InlineData(false, false, "2020-02-03T04:05:06.789")]
		public void ClockSetMovesReadTimesUnlessNotAllowed(bool allowClockUpdates, bool milliseconds, string expected)
		{
			// With updates allowed, the read time follows the clock set plus the time since then;
			// without, it stays at InitialTimeStamp, with milliseconds cut because
			// EnableMilliseconds is false in that row.
			Run("<AllowClockUpdates>" + (allowClockUpdates ? "true" : "false") + "</AllowClockUpdates><EnableMilliseconds>" + (milliseconds ? "true" : "false") +
				"</EnableMilliseconds><InitialTimeStamp>2020-02-03T04:05:06.789</InitialTimeStamp>", (client, plates) =>
			{
				SetOn(client);
				Assert.IsType<CON2LTBA_CLOCKSET_CMD_R>(client.Request(new CON2LTBA_CLOCKSET_CMD_T { time = new DateTime(2030, 6, 1, 12, 0, 0) }));
				var sent = NewRead("T1", DateTimeOffset.Now);
				sent.State = "NY";
				plates.Invoke(sent);
				var read = Transit(client);
				Assert.Equal(new[] { "T1", "NY" }, new[] { read.ocr_result, read.plate_nation });
				Assert.StartsWith("000010000" + read.datetime.ToString("yyyyMMddHHmmss"), read.record_id);
				// The window of one second before to five after allows for time passing and for
				// dropped milliseconds.
				Assert.InRange(read.datetime, DateTime.Parse(expected).AddSeconds(-1), DateTime.Parse(expected).AddSeconds(5));
				if (!milliseconds)
					Assert.Equal(0, read.datetime.Millisecond);
			});
		}

		[Theory]
		[InlineData(4, 0)]      // packet shorter than its header
		[InlineData(70000, 8)]  // packet longer than the receive buffer
		[InlineData(20, -1)]    // negative message size
		[InlineData(40, 8)]     // packet longer than its message
		public void MalformedHeaderDropsTheClientAndTheNextIsServed(int packetSize, int messageSize)
		{
			Run("", (client, plates) =>
			{
				// The header is four ints, 1, 0, packetSize and messageSize, 16 bytes in all, then
				// zero padding up to packetSize when that is at most 64: for 40 that is 24 bytes,
				// for 4 none, and for 70000 only the header is sent.
				var bad = new[] { 1, 0, packetSize, messageSize }.SelectMany(BitConverter.GetBytes).Concat(new byte[packetSize <= 64 ? Math.Max(0, packetSize - 16) : 0]).ToArray();
				client.SendRaw(bad);
				// The server drops this connection, so the next request on it fails within 3 s,
				// while a fresh client below is still served.
				Assert.ThrowsAny<Exception>(() => client.Request(new CON2LTBA_GETSTATUSFPM_CMD_T(), 3000));
				using (var next = new EmulatorClient())
					Assert.IsType<CON2LTBA_GETSTATUSFPM_CMD_R>(next.Request(new CON2LTBA_GETSTATUSFPM_CMD_T()));
			});
		}
	}
}
