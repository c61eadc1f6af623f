/*
 * Emulates a networked plate-reading camera so host software can be exercised without hardware.
 * Initialize opens a TCP listener on port 1002 and a UDP socket on port 2001, and it must run
 * before the workers, which use those sockets and the receive buffer. Reads enter through the
 * Plate input pin into a bounded queue guarded by a lock. DataRecieved rebuilds each command from
 * 16-byte-headed packets and raises NewMessage, and the handler replies through Send.
 * BroadcastRecieved answers discovery datagrams with an XML status block. The shared clockoffset
 * shifts every time the emulator reports: read timestamps, the clock-set reply path and the
 * discovery "Time" item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Drawing;

using LPRCore;
using LPRCore.Protocols.Con2Ltba;
using LPRCore.Properties;
using LPRCore.Devices;

namespace LPRCore.Simulator.Devices
{
	[ModuleCategory("Simulation")]
	public class LPREmulator : Module
	{

        /// <summary>
        /// Difference between the emulated camera clock and the local clock. Initialize and
        /// clock-set commands change it, and every reported time is local time plus this offset.
        /// </summary>
        TimeSpan clockoffset = new TimeSpan(0);
		/// <summary>
		/// Set in Initialize and used only to compute the Uptime value in discovery replies.
		/// </summary>
		DateTime starttime;

		IPAddress iAddress = IPAddress.Any;

		[Category("Communication"), Description("Hostname that this camera is assigned.")]
		public string Address
		{
			get { return iAddress.ToString(); }
			// IPAddress.Parse throws on text that is not a literal address, so host names are not
			// accepted here.
			set { iAddress = IPAddress.Parse(value); }
		}

		/// <summary>
		/// When true, both sockets clear IPv6Only, so an IPv6 bind also accepts IPv4 traffic. This
		/// only matters when Address is an IPv6 address.
		/// </summary>
		public bool DualStack = false;

		string iDeviceId = "00000";

		[Category("Hardware"), Description("Device ID that this camera is assigned.")]
		public string DeviceId
		{
			get { return iDeviceId; }
			set
			{
				iDeviceId = value;
			}
		}
		
		bool iEnableMilliseconds = true;

		[Category("Hardware"), Description("Whether or not to include milliseconds in this camera's data.")]
		public bool EnableMilliseconds
		{
            get { return iEnableMilliseconds; }
			set { iEnableMilliseconds=value; }
		}

        bool iAllowClockUpdates = true;

        [Category("Communication"), Description("Whether or not to allow the clock to be updated by the host.")]
        public bool AllowClockUpdates
        {
            get { return iAllowClockUpdates; }
            set { iAllowClockUpdates=value; }
        }

        DateTime iInitialTimeStamp = new DateTime(1970, 1, 1);

        [Category("Communication"), Description("Initial clock time. Defaults to 1970-01-01.")]
        [XmlIgnore]
        public DateTime InitialTimeStamp
        {
            get { return iInitialTimeStamp; }
            set { iInitialTimeStamp = value; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "InitialTimeStamp")]
        public string XMLInitialTimeStamp
        {
            get { return iInitialTimeStamp.ToString("o"); }
            set { iInitialTimeStamp = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
        }

		/// <summary>
		/// Caps the queue in Plate. Reads that arrive while the queue is full are counted but
		/// discarded.
		/// </summary>
		int iMaxQueueSize = 3;

		[Category("Communication"), Description("The maximum number of Reads to hold in the Request Queue.")]
		public int MaxQueueSize
		{
			get { return iMaxQueueSize; }
			set
			{
				iMaxQueueSize=value;
			}
		}

		string iSerialNumber = "Z00000000";

		[Category("Hardware"), Description("Serial number for this camera.")]
		public string SerialNumber
		{
			get { return iSerialNumber; }
			set { iSerialNumber=value; }
		}

		string iPartNumber = "000-0000/00";

		[Category("Hardware"), Description("Part number for this camera.")]
		public string PartNumber
		{
			get { return iPartNumber; }
			set
			{
				iPartNumber=value;
			}
		}

		PhysicalAddress iHardwareAddress = PhysicalAddress.Parse("00-00-00-00-00-00");
		[Category("Hardware"), Description("MAC address for this camera.")]
		public string HardwareAddress
		{
			get { return iHardwareAddress.ToString(); }
            set { iHardwareAddress = PhysicalAddress.Parse(value); }
		}

		public static int MaxPacketSize = 1472;
		public static int PollMilliseconds = 100;

		/// <summary>
		/// Supplies the bytes returned for live-image requests.
		/// </summary>
		CameraAD3FG imagesource = new CameraAD3FG();

		/// <summary>
		/// Reads waiting for the host to fetch them. It is used as its own lock object by Plate, on
		/// the input-pin side, and by the transit-get handler, on the receive side.
		/// </summary>
		Queue<Read> Requests = new Queue<Read>();

		protected Socket server;
		protected Socket client;
		protected Socket discoverclient;

		/// <summary>
		/// Holds raw bytes from the client. receiveBufferIndex marks how much of it is filled, and
		/// any incomplete packet is moved back to offset 0 after each pass.
		/// </summary>
		protected byte[] receiveBuffer;
		/// <summary>
		/// Reassembly area sized to the header's total data size. It stays null between messages,
		/// and messageBufferIndex counts the bytes copied into it.
		/// </summary>
		byte[] messageBuffer;

		/// <summary>
		/// Receives each discovery datagram and is then reused to build the reply in place.
		/// </summary>
		byte[] braodcastbuffer = new byte[10240];

		int receiveBufferIndex;
		int messageBufferIndex;

		int onPacket;
		int outOfPackets;

		/// <summary>
		/// Counts every read accepted by Plate, including ones dropped because the queue was full.
		/// </summary>
		int platecounter;

		/// <summary>
		/// Reader on/off state set by the host. While it is off, fetched reads are removed from the
		/// queue without being sent.
		/// </summary>
		bool on;

        /// <summary>
        /// One generator per thread, so RandomPlate can be called from several threads without
        /// sharing a Random.
        /// </summary>
        [ThreadStatic]
        static Random prand;

        XmlSerializer infoserializer = new XmlSerializer(typeof(LPRInterfaceZeroConf.CameraXML));

        public LPREmulator()
        {
            // Routes every decoded command to the handler below. DataRecieved raises this event
            // synchronously on its own worker thread.
            this.NewMessage += LPREmulator_NewMessage;
        }

        private void LPREmulator_NewMessage(Command command)
        {
            Sleep(1);                  // No multithreaded commands

            if (command is CON2LTBA_GETSTATUSFPM_CMD_T)
            {
                Send(new CON2LTBA_GETSTATUSFPM_CMD_R()
                {
                    status = on ? CameraStatus.On : CameraStatus.Off,
                    result = CameraErrorNumber.BusyProcessingRead

                });
            }
            else if (command is CON2LTBA_SETSTATUSFPM_CMD_T)
            {
                on = ((CON2LTBA_SETSTATUSFPM_CMD_T)command).status == CameraStatus.On;
                Log("Reader is now set to " + (on ? "on" : "off") + ".", EventTypeEnum.Event);
                Send(new CON2LTBA_SETSTATUSFPM_CMD_R());
            }
            else if (command is CON2LTBA_TRANSITGET_CMD_T)
            {
                Read read = null;

                int c;

                lock (Requests)
                {
                    if (Requests.Count > 0)
                        read = Requests.Dequeue();

                    // Computed after the dequeue, inside the lock. For example, with platecounter
                    // 5 and three queued reads, two remain after the dequeue, so the host is told
                    // 3.
                    c = (platecounter - Requests.Count);
                }

                if (read == null)
                {
                    Send(new CON2LTBA_TRANSITGET_CMD_R()
                    {
                        result = TransitResult.NoPlatesAvailable
                    });
                }
                else
                {
                    // Moves the read time onto the emulated clock, so a host that set the clock
                    // sees timestamps in its own time base.
                    var dt = read.TimeStamp.LocalDateTime + clockoffset;

                    // The millisecond count since year 1 is cast to ushort, which keeps only its
                    // low 16 bits. That value forms the hex suffix of record_id.
                    ushort ticks = (ushort)(dt.Ticks / TimeSpan.TicksPerMillisecond);

                    if (on)
                    {

                        // The plate image is built immediately and takes index 0. The overview
                        // lambda runs only when ToArray enumerates, so overview images get indexes
                        // 1, 2 and so on.
                        int imageindex = 0;

                        Send(new CON2LTBA_TRANSITGET_CMD_R()
                        {
                            result = TransitResult.Success,

                            plate_confidence = read.Confidence,
                            ocr_result = read.Plate??"",
                            plate_nation = read.State??"",
                            vehicle_speed = (int)(read.Speed??10999f),

                            plate_counter = c,

                            datetime = EnableMilliseconds ? dt : dt - TimeSpan.FromMilliseconds(dt.Millisecond),
                            record_id = "0000" + "10000" + dt.ToString("yyyyMMddHHmmss") + ticks.ToString("X4"), //doing this differently than main imager

                            images = new[] { new CON2LTBA_TRANSITGET_CMD_R.TransitImage { Image = read.ImageData, img_index = imageindex++, plate_location = new Rectangle(read.PlateLocation.X, read.PlateLocation.Y, read.PlateLocation.Width, read.PlateLocation.Height) } }
                            .Union(read.OverviewImages == null ? new CON2LTBA_TRANSITGET_CMD_R.TransitImage[] { } : read.OverviewImages.Select(i => new CON2LTBA_TRANSITGET_CMD_R.TransitImage { Image = i.ImageData, img_index = imageindex++, plate_location = new Rectangle(0, 0, 0, 0) })).ToArray()
                        });
                    }
                    else
                    {
                        Log("Read dropped because reader (LED) is off.");
                    }
                }
            }
            else if (command is CON2LTBA_GETLIVEIMAGE_CMD_T)
            {
                byte[] live = imagesource.GetLiveImage();

                Send(new CON2LTBA_GETLIVEIMAGE_CMD_R()
                {
                    images = new[] { new CON2LTBA_GETLIVEIMAGE_CMD_R.LiveImage() { Image = live } }
                });
            }
            else if (command is CON2LTBA_CLOCKSET_CMD_T)
            {
                if (AllowClockUpdates)
                {
                    // The offset is host time minus local time now, so reading DateTime.Now +
                    // clockoffset afterwards gives the host's clock.
                    clockoffset = ((CON2LTBA_CLOCKSET_CMD_T)command).time - DateTime.Now;

                    // A drift larger than ten seconds in either direction is logged.
                    if (clockoffset.Duration() > TimeSpan.FromSeconds(10))
                        Log("LPR Clock time off by " + clockoffset);
                }
                else
                {
                    Log("LPR Clock Update Ignored.", EventTypeEnum.Event);
                }
                // Acknowledged even when the update is ignored, so the host always gets a reply.
                Send(new CON2LTBA_CLOCKSET_CMD_R());
            }
        }

        delegate void MessageEvent(Command command);
        event MessageEvent NewMessage;

        /// <summary>
        /// Builds a random plate of 3 to 7 positions made of A–Z and 0–9. If rand is supplied, it
        /// becomes this thread's stored generator for later calls. Otherwise the stored generator
        /// is reused, or a new one is created.
        /// </summary>
        public static string RandomPlate(bool enableAmbiguous = true, Random rand = null)
        {
            prand = rand ?? prand ?? new Random();

            string plate = String.Empty;

            int characters = prand.Next(3, 8);

            for (int i = 0; i < characters; i++)
            {
                // About one position in six becomes an ambiguous group in brackets, such as
                // "[B8]", listing the candidate characters.
                if (enableAmbiguous && prand.Next(6) == 0)
                {
                    plate += '[';
                    List<char> option = new List<char>();

                    // The bound is redrawn on every test. Tests at j = 0 and 1 always pass, j = 2
                    // passes two times in three, j = 3 passes one time in three, and j = 4 never
                    // passes, so a group holds 2 to 4 characters.
                    for (int j = 0; j < prand.Next(2, 5); j++)
                    {
                        char chr = RandomChar(prand);
                        // Redraws until the character is new, so a group never repeats a
                        // candidate.
                        while (option.Contains(chr))
                        {
                            chr = RandomChar(prand);
                        }
                        option.Add(chr);
                        plate += chr;
                    }

                    plate += ']';
                }
                else
                {
                    plate += RandomChar(prand);
                }
            }

            return plate;
        }

        /// <summary>
        /// Maps a draw from 0 to 35 onto letters first, then digits. For example, 3 gives 'D' and
        /// 30 gives '0' + 4, which is '4'.
        /// </summary>
        public static char RandomChar(Random rand)
        {
            int random = rand.Next(36);
            if (random < 26)
                return (char)('A' + random);
            else
                return (char)('0' + random - 26);
        }

        /// <summary>
        /// Resets per-run state. The reader starts off, and the offset is chosen so the emulated
        /// clock starts at InitialTimeStamp and runs forward from there.
        /// </summary>
        protected override void Initialize()
		{
			on = false;
            starttime = DateTime.Now;
            clockoffset = InitialTimeStamp - DateTime.Now;
            platecounter = 0;

			receiveBuffer = new byte[1024 * 64];

			// The socket family follows the configured address, so the same code serves IPv4 and
			// IPv6.
			server = new Socket(iAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			if (DualStack)
				server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
			server.Bind(new IPEndPoint(iAddress, 1002));
			server.Listen(10);

			discoverclient = new Socket(iAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			if (DualStack)
				discoverclient.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
			// ReuseAddress with broadcast enabled lets the UDP port receive discovery broadcasts
			// even if another socket on the machine uses the same port.
			discoverclient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			discoverclient.EnableBroadcast = true;
			discoverclient.Bind(new IPEndPoint(iAddress, 2001));
           

			// Discards reads left from an earlier run.
			Requests.Clear();
        }

		/// <summary>
		/// Closes the client, listener and discovery sockets. The catches swallow socket errors, so
		/// shutdown continues even if a socket is already broken. Closing is what ends blocking
		/// Accept, Receive and ReceiveFrom calls in the workers, which then return once State is
		/// neither Ready nor Running.
		/// </summary>
		protected override void StopThreads()
		{
			ClientShutdown();

			if (server != null)
			{
				try
				{
					if (server.Connected)
                    {
						server.Disconnect(false);
                        server.Shutdown(SocketShutdown.Both);
                    }
					server.Close();
				}
				catch (SocketException)
				{
				}
				server = null;
			}
			if (discoverclient != null)
			{
				try
				{
					if (discoverclient.Connected)
                    {
						discoverclient.Disconnect(false);
                        discoverclient.Shutdown(SocketShutdown.Both);
                    }
				}
				catch (SocketException)
				{
				}
				discoverclient.Close();
				discoverclient = null;
			}
		}

		/// <summary>
		/// Closes and forgets the current connection. DataRecieved sees the null client and waits
		/// in Accept for the next one.
		/// </summary>
		private void ClientShutdown()
		{
			if (client != null)
			{
				try
				{
					if (client.Connected)
                    {
						client.Disconnect(false);
                        client.Shutdown(SocketShutdown.Both);
                    }
				}
				catch (SocketException)
				{
				}
				client.Close();
				client = null;
			}
		}

		/// <summary>
		/// Drops buffers and socket references. Initialize creates the receive buffer again, and
		/// messageBuffer is always allocated on demand.
		/// </summary>
		protected override void Shutdown()
		{
			receiveBuffer = null;
			messageBuffer = null;

			receiveBufferIndex = 0;
			client = null;

			discoverclient = null;
		}

        /// <summary>
        /// Each worker does one blocking receive per call and keeps its progress in fields between
        /// calls.
        /// </summary>
        protected override IEnumerable<ThreadStart> GetWorkers()
        {
			yield return DataRecieved;
			yield return BroadcastRecieved;
		}

		protected override IEnumerable<KeyValuePair<string, InputPin>> GetInputPins()
		{
			yield return new KeyValuePair<string, InputPin>("Plate", new InputPin((Read.OnRead)Plate));
		}

		/// <summary>
		/// Accepts reads addressed to this module by name, or reads with no camera set.
		/// </summary>
		public void Plate(Read read)
		{
			if (string.IsNullOrEmpty(read.Camera) || read.Camera == Name) {
				lock (Requests)
				{
					platecounter++;
					if (Requests.Count < MaxQueueSize)
						Requests.Enqueue(read);
				}
			}
		}

		/// <summary>
		/// Ensures a client is connected, appends one Receive to the buffer, and then consumes
		/// every complete packet. Each packet starts with four Int32 fields: packet count, packet
		/// number, packet size including the 16-byte header, and total message size. Payloads are
		/// concatenated until the total size is reached. The whole message is then decoded and
		/// dispatched.
		/// </summary>
		private void DataRecieved()
		{
			while ((client == null || !(client.Connected)) && (State == States.Ready || State == States.Running))
			{
				try
				{
					client = server.Accept();

					Log("New client connected: " + client.RemoteEndPoint, EventTypeEnum.Status);
				}
				catch (SocketException se)
				{
					if (se.SocketErrorCode == SocketError.Interrupted)
						return;

					throw;
				}
				catch (Exception)
				{
					Log("Server Disconnected", EventTypeEnum.Status);
					throw;
				}
			}

			if (State != States.Ready && State != States.Running)
				return;

			try
			{
				receiveBufferIndex += client.Receive(receiveBuffer, receiveBufferIndex, receiveBuffer.Length - receiveBufferIndex, SocketFlags.None);
			}
			catch (SocketException se)
			{
				// An interrupted receive counts as a normal exit only while the module is
				// stopping. Reset and abort close this client and leave the listener running.
				if (se.ErrorCode == (int)SocketError.Interrupted && (State != States.Ready && State != States.Running))
					return;

				if (se.SocketErrorCode == SocketError.ConnectionReset || se.SocketErrorCode == SocketError.ConnectionAborted)
				{
					Log("Client Disconnected on ConnectionReset", EventTypeEnum.Status);
					ClientShutdown();
					return;
				}

				throw;
			}

			// With nothing buffered, a zero-byte receive means the peer closed the connection.
			if (receiveBufferIndex == 0)
			{
				Log("Client Disconnected: " + client.RemoteEndPoint, EventTypeEnum.Status);
				ClientShutdown();
				return;
			}

			// Waits for at least a full header before parsing.
			if (receiveBufferIndex < 16)
				return;

			int packet = BitConverter.ToInt32(receiveBuffer, 0);
			int onpacket = BitConverter.ToInt32(receiveBuffer, 4);
			int packetsize = BitConverter.ToInt32(receiveBuffer, 8);
			int datasize = BitConverter.ToInt32(receiveBuffer, 12);

			// Checked before anything is copied, so a bad size cannot index outside either buffer.
			if (!IsValidHeader(packetsize, datasize))
			{
				DropMalformedClient();
				return;
			}

			int receiveoffset = 0;				//processed/used receives
			while (receiveBufferIndex - receiveoffset >= packetsize)
			{
				// A change in total size is taken as a new message, and partial data for the old
				// one is thrown away.
				if (messageBuffer == null || datasize != messageBuffer.Length)
				{
					if (messageBuffer != null && datasize != messageBuffer.Length)
					{
						Log("Total data size changed. Wiping data.");
					}

					messageBuffer = new byte[datasize];
					messageBufferIndex = 0;
					onPacket = onpacket;
					outOfPackets = packet;
				}

				// Rejects a packet whose payload would overrun the announced total size.
				if (packetsize - 16 > messageBuffer.Length - messageBufferIndex)
				{
					DropMalformedClient();
					return;
				}

				// The payload skips this packet's 16-byte header. For example, packetsize 1472
				// adds 1456 bytes of data.
				Array.Copy(receiveBuffer, 16 + receiveoffset, messageBuffer, messageBufferIndex, packetsize - 16);
				messageBufferIndex += packetsize - 16;
				receiveoffset += packetsize;

				if (messageBufferIndex >= datasize)
                {
                    try
                    {
                        int status;
                        // Any decode failure, nonzero status or handler exception is caught and
                        // logged, so one bad message does not end the connection.
                        var command = Con2Ltba.StripMWPHeader(new ArraySegment<byte>(messageBuffer, 0, messageBufferIndex), typeof(SendCommand), out status);
                        if (command != null)
                        {
                            if (NewMessage != null)
                                NewMessage(command);
                        }
                        if (status != 0)
                            throw new CameraError(status);
                    }
                    catch
                    {
                        Log("Invalid message sent from " + Address);
                    }
					messageBuffer = null;
					messageBufferIndex = 0;
				}

				// Reads the next packet's sizes only when its header is fully present. Otherwise
				// the loop is limited by the previous packetsize.
				if (receiveBufferIndex - receiveoffset >= 16)
				{
					packetsize = BitConverter.ToInt32(receiveBuffer, 8 + receiveoffset);
					datasize = BitConverter.ToInt32(receiveBuffer, 12 + receiveoffset);

					if (!IsValidHeader(packetsize, datasize))
					{
						DropMalformedClient();
						return;
					}
				}
			}

			// Moves the unprocessed tail to the front, so the next Receive appends after it.
			Array.Copy(receiveBuffer, receiveoffset, receiveBuffer, 0, receiveBufferIndex - receiveoffset);
			receiveBufferIndex -= receiveoffset;
		}

		/// <summary>
		/// A packet must hold at least its own 16-byte header and must fit in the receive buffer.
		/// The total data size must not be negative.
		/// </summary>
		private bool IsValidHeader(int packetsize, int datasize)
		{
			return packetsize >= 16 && packetsize <= receiveBuffer.Length && datasize >= 0;
		}

		/// <summary>
		/// Resets all reassembly state and drops the connection, so the next client starts with an
		/// empty buffer.
		/// </summary>
		private void DropMalformedClient()
		{
			Log("Invalid message sent from " + Address);
			messageBuffer = null;
			messageBufferIndex = 0;
			receiveBufferIndex = 0;
			ClientShutdown();
		}

		/// <summary>
		/// Waits for one discovery datagram, then replies to its sender on the same socket.
		/// </summary>
		private void BroadcastRecieved()
		{
			// Placeholder sender address that ReceiveFrom fills in with the requester's address
			// and port.
			EndPoint from = new IPEndPoint(iAddress.AddressFamily == AddressFamily.InterNetwork? IPAddress.Any : IPAddress.IPv6Any, 0);
			try
			{
				discoverclient.ReceiveFrom(braodcastbuffer, ref from);
			}
			catch (SocketException se)
			{
				if (se.ErrorCode == (int)SocketError.Interrupted && (State != States.Ready && State != States.Running))
					return;
				throw;
			}

			if (State != States.Ready && State != States.Running) return;

			int pos;

			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			ns.Add(string.Empty, string.Empty);

			// The XML is written from offset 74. The reply therefore repeats the first 74 bytes of
			// the received datagram unchanged before the XML.
			using (MemoryStream ms = new MemoryStream(braodcastbuffer, 74, braodcastbuffer.Length - 74))
			{
				LPRInterfaceZeroConf.CameraXML info = new LPRInterfaceZeroConf.CameraXML()
				{
					Version = "0.1",
					Groups = new[] {
						new LPRInterfaceZeroConf.CameraXML.Group() { Name = "Discovery", Items = new[] {
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "HWAddr", Value = HardwareAddress },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "S/N", Value = iSerialNumber },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "P/N", Value = iPartNumber },
						} },
						new LPRInterfaceZeroConf.CameraXML.Group() { Name = "Run Time", Items = new[] {
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Curr Application", Value = "1" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Device Id", Value = DeviceId },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "MWP Server", Value = Address },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Time", Value = (DateTime.Now + clockoffset).ToString("MMMM d, yyyy, h:mm tt")  },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Uptime", Value = ((DateTime.Now - starttime).Ticks * 1f / TimeSpan.TicksPerDay).ToString("0.00") + " days (" + ((DateTime.Now - starttime).Ticks * 1f / TimeSpan.TicksPerHour).ToString("0.00") + " h)" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Temperature", Value = "36 C (97 F) (good temp), threshold 5 C (41 F)" },
						} },
						new LPRInterfaceZeroConf.CameraXML.Group() { Name = "Kit Info", Items = new[] {
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Kit Ver", Value = "02.05.01" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "O.S. Ver", Value = "1.3.25.0" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Fpm Ver", Value = "02.05.01" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Dsp Ver", Value = "2.5.1" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Ocr Ver", Value = "3.8.0" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Web Ver", Value = "1.6.0" },
						} },
						new LPRInterfaceZeroConf.CameraXML.Group() { Name = "Configuration Info", Items = new[] {
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Kit Config Code", Value = "FL_fbi 50mm_810nm" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Kit Config Ver", Value = "03.00.03" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Kit Config Type", Value = "6" },
						} },
						new LPRInterfaceZeroConf.CameraXML.Group() { Name = "Internal Module Info", Items = new[] {
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Kernel Ver", Value = "2.4.20_mvl31-1.4.4.0.alpha" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Loader Ver", Value = "1.0.11" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Boot Ver", Value = "1.6.6.0" },
							new LPRInterfaceZeroConf.CameraXML.Item() { Name = "Fpga Ver", Value = "19.d" },
						} },
					}
				};
				infoserializer.Serialize(ms, info, ns);

				// The stream position counts only XML bytes, so 74 is added back to get the reply
				// length.
				pos = 74 + (int)ms.Position;
			}
			// Adds a zero byte after the XML and counts it in the sent length.
			braodcastbuffer[pos++] = 0;

			discoverclient.SendTo(braodcastbuffer, 0, pos, SocketFlags.None, from);
		}

		/// <summary>
		/// Sends an unaddressed command, with 0 as both the destination ID and the source ID.
		/// </summary>
		private int Send(Command cmd)
		{
			return Send(cmd, 0, 0);
		}

		/// <summary>
		/// Adds the protocol header, splits the result into packets and writes each packet to the
		/// current client. It returns the total bytes sent. It needs a live client, which is true
		/// when called from the command handler during DataRecieved.
		/// </summary>
		private int Send(Command cmd, int toID, int fromID)
		{
			int sent = 0;
			foreach (byte[] p in Con2Ltba.BreakPackets(Con2Ltba.AddMWPHeader(cmd, toID, fromID)))
				sent += client.Send(p, SocketFlags.None);
			return sent;
		}
	}
}
