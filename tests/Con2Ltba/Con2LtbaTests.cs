/*
 * Checks the Con2Ltba framing and command encoding by sending commands through AddMWPHeader and
 * BreakPackets and reading them back with StripMWPHeader, plus one XML round trip of the camera
 * description. Transfer does the shared work: it checks each packet's header, rebuilds the payload
 * and decodes it for a given command family. That family decides whether host commands or camera
 * replies are accepted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using LPRCore.Protocols.Con2Ltba;
using Xunit;

namespace Tests.Protocols
{
	public class Con2LtbaTests
	{
		// Sends a command as LPREmulator.Send does and joins the packets as its DataRecieved does.
		static Command Transfer(Command command, Type family, int status, out int received, out byte[] message)
		{
			// 7 and 9 land at offsets 4 and 8 of the message and status at offset 12, as the first
			// test asserts.
			message = Con2Ltba.AddMWPHeader(command, 7, 9, status);
			byte[] joined = null;
			int index = 0;
			foreach (byte[] packet in Con2Ltba.BreakPackets(message))
			{
				// Each packet has a 16-byte header and at least one payload byte, and no packet
				// exceeds 1472 bytes.
				Assert.InRange(packet.Length, 17, 1472);
				// Bytes 8 to 11 carry the packet's own length, and bytes 12 to 15 carry the total
				// payload length.
				Assert.Equal(packet.Length, BitConverter.ToInt32(packet, 8));
				int datasize = BitConverter.ToInt32(packet, 12);
				// Only the first packet's total sizes the buffer.
				joined = joined ?? new byte[datasize];
				Array.Copy(packet, 16, joined, index, packet.Length - 16);
				index += packet.Length - 16;
			}
			// Every byte of the announced total must have arrived.
			Assert.Equal(joined.Length, index);
			return Con2Ltba.StripMWPHeader(new ArraySegment<byte>(joined, 0, index), family, out received);
		}

		[Fact]
		public void TransitReplyWithImagesCrossesSeveralPackets()
		{
			// At most 1472 - 16 = 1456 payload bytes fit in a packet, so 5000 image bytes exceed
			// three packets (4368) and the message splits into four.
			byte[] plate = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
			byte[] overview = Enumerable.Range(0, 2000).Select(i => (byte)(i * 7)).ToArray();
			var sent = new CON2LTBA_TRANSITGET_CMD_R
			{
				result = TransitResult.Success,
				plate_confidence = 87,
				ocr_result = "AB[C0]12",
				plate_nation = "ÖS",
				vehicle_speed = 55,
				plate_counter = 4,
				datetime = new DateTime(2024, 5, 6, 7, 8, 9, 123),
				record_id = "000010000",
				images = new[] {
					new CON2LTBA_TRANSITGET_CMD_R.TransitImage { Image = plate, img_index = 0, plate_location = new Rectangle(1, 2, 3, 4) },
					new CON2LTBA_TRANSITGET_CMD_R.TransitImage { Image = overview, img_index = 1 } }
			};

			int status;
			byte[] message;
			var got = (CON2LTBA_TRANSITGET_CMD_R)Transfer(sent, typeof(Command), 0, out status, out message);

			Assert.Equal(4, Con2Ltba.BreakPackets(message).Count());
			// Offset 16 holds the length of everything after the 20-byte header.
			Assert.Equal(message.Length - 20, BitConverter.ToInt32(message, 16));
			Assert.Equal(new[] { 7, 9, 0 }, new[] { 4, 8, 12 }.Select(o => BitConverter.ToInt32(message, o)));
			Assert.Equal(0, status);
			// Every scalar field must come back as it was sent, including the non-ASCII nation and
			// the brackets in the OCR text.
			Assert.Equal(new object[] { TransitResult.Success, 87, "AB[C0]12", "ÖS", 55, 4, sent.datetime, "000010000" },
				new object[] { got.result, got.plate_confidence, got.ocr_result, got.plate_nation, got.vehicle_speed, got.plate_counter, got.datetime, got.record_id });
			Assert.Equal(2, got.images.Length);
			Assert.Equal(plate, got.images[0].Image);
			Assert.Equal(new Rectangle(1, 2, 3, 4), got.images[0].plate_location);
			Assert.Equal(overview, got.images[1].Image);
			Assert.Equal(1, got.images[1].img_index);
		}

		[Fact]
		public void HostCommandsReachTheCameraAndRepliesOnlyTheHost()
		{
			int status;
			byte[] message;
			// With the SendCommand family, commands a host sends decode normally.
			var set = (CON2LTBA_SETSTATUSFPM_CMD_T)Transfer(new CON2LTBA_SETSTATUSFPM_CMD_T { status = CameraStatus.On }, typeof(SendCommand), 0, out status, out message);
			Assert.Equal(CameraStatus.On, set.status);
			var clock = (CON2LTBA_CLOCKSET_CMD_T)Transfer(new CON2LTBA_CLOCKSET_CMD_T { time = new DateTime(2030, 1, 2, 3, 4, 5) }, typeof(SendCommand), 0, out status, out message);
			Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), clock.time);

			// A camera reply read with the SendCommand family decodes to null, so a reader of host
			// commands does not accept replies.
			Assert.Null(Transfer(new CON2LTBA_GETSTATUSFPM_CMD_R(), typeof(SendCommand), 0, out status, out message));
			// With the Command family the reply decodes, and the status set by AddMWPHeader, 42,
			// comes back through received.
			var reply = (CON2LTBA_GETSTATUSFPM_CMD_R)Transfer(new CON2LTBA_GETSTATUSFPM_CMD_R { status = CameraStatus.On, result = CameraErrorNumber.BusyProcessingRead }, typeof(Command), 42, out status, out message);
			Assert.Equal(42, status);
			Assert.Equal(CameraStatus.On, reply.status);
			Assert.IsType<CON2LTBA_GETLIVEIMAGE_CMD_R>(Transfer(new CON2LTBA_GETLIVEIMAGE_CMD_R(), typeof(Command), 0, out status, out message));

			// A changed first header byte makes StripMWPHeader return null rather than throw.
			message[0] = 99;
			Assert.Null(Con2Ltba.StripMWPHeader(new ArraySegment<byte>(message), typeof(Command), out status));
		}

		[Fact]
		public void CameraXmlNamesGroupsAndItems()
		{
			var xml = new LPRInterfaceZeroConf.CameraXML
			{
				Version = "0.1",
				Groups = new[] { new LPRInterfaceZeroConf.CameraXML.Group { Name = "Discovery", Items = new[] {
					new LPRInterfaceZeroConf.CameraXML.Item { Name = "S/N", Value = "Z1" } } } }
			};
			var ms = new MemoryStream();
			new XmlSerializer(typeof(LPRInterfaceZeroConf.CameraXML)).Serialize(ms, xml);

			// Group Name must be written as an attribute, not as a child element.
			Assert.Contains("<Group Name=\"Discovery\">", Encoding.UTF8.GetString(ms.ToArray()));
			ms.Position = 0;
			var back = (LPRInterfaceZeroConf.CameraXML)new XmlSerializer(typeof(LPRInterfaceZeroConf.CameraXML)).Deserialize(ms);
			Assert.Equal("0.1", back.Version);
			Assert.Equal("Z1", back.Groups[0].Items[0].Value);
		}
	}
}
