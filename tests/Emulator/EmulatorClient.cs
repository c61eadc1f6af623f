using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LPRCore.Protocols.Con2Ltba;

namespace Tests.Emulator
{
	/// <summary>
	/// A host of the emulated camera: sends commands to TCP port 1002 of Camera in packets and joins
	/// the camera's packets back into replies; every read waits at most the given timeout.
	/// </summary>
	public class EmulatorClient : IDisposable
	{
		readonly Socket iSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		static int iCameras;

		/// <summary>
		/// The loopback address of the camera last named by NextCamera.
		/// </summary>
		public static IPAddress Camera { get; private set; }

		/// <summary>
		/// A loopback address of its own for each camera a test starts, so that neither another
		/// camera on this machine's ports 1002 and 2001 nor the last test's sockets stand in its way.
		/// </summary>
		public static string NextCamera()
		{
			int pid = Process.GetCurrentProcess().Id;
			Camera = new IPAddress(new byte[] { 127, (byte)(pid >> 8), (byte)pid, (byte)++iCameras });
			return Camera.ToString();
		}

		public EmulatorClient(int timeout = 5000)
		{
			if (!iSocket.BeginConnect(Camera, 1002, null, null).AsyncWaitHandle.WaitOne(timeout) || !iSocket.Connected)
				throw new TimeoutException("No camera on " + Camera + ":1002.");
			iSocket.ReceiveTimeout = timeout;
		}

		public void SendRaw(byte[] bytes)
		{
			iSocket.Send(bytes);
		}

		/// <summary>
		/// Sends a command and returns the reply, or null when none comes before the timeout.
		/// </summary>
		public Command Request(SendCommand command, int timeout = 5000)
		{
			foreach (byte[] packet in Con2Ltba.BreakPackets(Con2Ltba.AddMWPHeader(command, 0, 0)))
				SendRaw(packet);
			iSocket.ReceiveTimeout = timeout;
			try
			{
				return Receive();
			}
			catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads packets {count, index, packet size, message size} until a message is whole.
		/// </summary>
		Command Receive()
		{
			byte[] message = null;
			int index = 0;
			do
			{
				byte[] header = ReadExactly(16);
				byte[] body = ReadExactly(BitConverter.ToInt32(header, 8) - 16);
				message = message ?? new byte[BitConverter.ToInt32(header, 12)];
				Array.Copy(body, 0, message, index, body.Length);
				index += body.Length;
			} while (index < message.Length);
			int status;
			Command reply = Con2Ltba.StripMWPHeader(new ArraySegment<byte>(message), typeof(Command), out status);
			if (status != 0)
				throw new CameraError(status);
			return reply;
		}

		byte[] ReadExactly(int count)
		{
			byte[] data = new byte[count];
			for (int got = 0, n; got < count; got += n)
				if ((n = iSocket.Receive(data, got, count - got, SocketFlags.None)) == 0)
					throw new EndOfStreamException("The camera closed the connection.");
			return data;
		}

		/// <summary>
		/// Sends a discovery datagram to UDP port 2001 of Camera and returns the text after its first 74
		/// bytes, up to the closing zero.
		/// </summary>
		public static string Discover(byte[] request, int timeout = 5000)
		{
			using (var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = timeout })
			{
				udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				udp.SendTo(request, new IPEndPoint(Camera, 2001));
				byte[] answer = new byte[10240];
				int length = udp.Receive(answer);
				return Encoding.UTF8.GetString(answer, 74, length - 74).TrimEnd('\0');
			}
		}

		public void Dispose()
		{
			iSocket.Close();
		}
	}
}
