using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LPRCore.Protocols.Con2Ltba
{
	/// <summary>
	/// Encodes and decodes Con2Ltba messages. A message is a little-endian MWP header {command id,
	/// toID, fromID, status, body length} and the body: the command's public fields in declaration
	/// order (int and enum as Int32, DateTime as Int64 ticks, Rectangle as four Int32, string as
	/// UTF-8 and byte[] each after an Int32 length, other arrays after an Int32 count, nested classes
	/// field by field). A reply's id is its request's id with <see cref="ReplyFlag"/> set.
	/// </summary>
	public static class Con2Ltba
	{
		const int MaxPacketSize = 1472;
		const int PacketHeaderSize = 16;
		const int MWPHeaderSize = 20;
		const int ReplyFlag = 0x100;

		static readonly Dictionary<int, Type> iCommands = new Dictionary<int, Type>
		{
			{ 1, typeof(CON2LTBA_GETSTATUSFPM_CMD_T) },
			{ 1 | ReplyFlag, typeof(CON2LTBA_GETSTATUSFPM_CMD_R) },
			{ 2, typeof(CON2LTBA_SETSTATUSFPM_CMD_T) },
			{ 2 | ReplyFlag, typeof(CON2LTBA_SETSTATUSFPM_CMD_R) },
			{ 3, typeof(CON2LTBA_TRANSITGET_CMD_T) },
			{ 3 | ReplyFlag, typeof(CON2LTBA_TRANSITGET_CMD_R) },
			{ 4, typeof(CON2LTBA_GETLIVEIMAGE_CMD_T) },
			{ 4 | ReplyFlag, typeof(CON2LTBA_GETLIVEIMAGE_CMD_R) },
			{ 5, typeof(CON2LTBA_CLOCKSET_CMD_T) },
			{ 5 | ReplyFlag, typeof(CON2LTBA_CLOCKSET_CMD_R) },
		};

		/// <summary>
		/// Encodes a command as an MWP message.
		/// </summary>
		/// <param name="command">The command</param>
		/// <param name="toID">The receiver's id</param>
		/// <param name="fromID">The sender's id</param>
		/// <param name="status">The status; non-zero reports an error</param>
		/// <returns>The header and the body</returns>
		public static byte[] AddMWPHeader(Command command, int toID, int fromID, int status = 0)
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter w = new BinaryWriter(ms))
			{
				w.Write(iCommands.First(c => c.Value == command.GetType()).Key);
				w.Write(toID);
				w.Write(fromID);
				w.Write(status);
				w.Write(0);
				Write(w, command.GetType(), command);
				ms.Position = MWPHeaderSize - 4;
				w.Write((int)ms.Length - MWPHeaderSize);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Decodes an MWP message.
		/// </summary>
		/// <param name="message">The header and the body</param>
		/// <param name="family">The type the command must derive from: <see cref="SendCommand"/> for
		/// what a host sends, <see cref="Command"/> for any command</param>
		/// <param name="status">The status from the header</param>
		/// <returns>The command, or null when no command of the family has the message's id</returns>
		public static Command StripMWPHeader(ArraySegment<byte> message, Type family, out int status)
		{
			int id = BitConverter.ToInt32(message.Array, message.Offset);
			status = BitConverter.ToInt32(message.Array, message.Offset + 12);
			int length = BitConverter.ToInt32(message.Array, message.Offset + 16);

			Type type;
			if (!iCommands.TryGetValue(id, out type) || !family.IsAssignableFrom(type))
				return null;

			using (BinaryReader r = new BinaryReader(new MemoryStream(message.Array, message.Offset + MWPHeaderSize, length)))
				return (Command)Read(r, type);
		}

		/// <summary>
		/// Splits a message into packets of at most 1472 bytes. Each packet starts with a little-endian
		/// header {packet count, packet index (from 0), packet size with header, message size}.
		/// </summary>
		/// <param name="message">The message</param>
		/// <returns>The packets in order</returns>
		public static IEnumerable<byte[]> BreakPackets(byte[] message)
		{
			int payload = MaxPacketSize - PacketHeaderSize;
			int count = Math.Max(1, (message.Length + payload - 1) / payload);

			for (int i = 0; i < count; i++)
			{
				int size = Math.Min(payload, message.Length - i * payload);
				byte[] packet = new byte[PacketHeaderSize + size];
				using (BinaryWriter w = new BinaryWriter(new MemoryStream(packet)))
				{
					w.Write(count);
					w.Write(i);
					w.Write(packet.Length);
					w.Write(message.Length);
					w.Write(message, i * payload, size);
				}
				yield return packet;
			}
		}

		static IEnumerable<FieldInfo> Fields(Type type)
		{
			return type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken);
		}

		static void Write(BinaryWriter w, Type type, object value)
		{
			if (type == typeof(string))
				Write(w, typeof(byte[]), Encoding.UTF8.GetBytes((string)value ?? ""));
			else if (type == typeof(int) || type.IsEnum)
				w.Write(Convert.ToInt32(value));
			else if (type == typeof(DateTime))
				w.Write(((DateTime)value).Ticks);
			else if (type == typeof(Rectangle))
			{
				Rectangle r = (Rectangle)value;
				w.Write(r.X);
				w.Write(r.Y);
				w.Write(r.Width);
				w.Write(r.Height);
			}
			else if (type.IsArray)
			{
				Array items = (Array)value ?? Array.CreateInstance(type.GetElementType(), 0);
				w.Write(items.Length);
				if (type == typeof(byte[]))
					w.Write((byte[])items);
				else
					foreach (object item in items)
						Write(w, type.GetElementType(), item);
			}
			else
				foreach (FieldInfo f in Fields(type))
					Write(w, f.FieldType, f.GetValue(value));
		}

		static object Read(BinaryReader r, Type type)
		{
			if (type == typeof(string))
				return Encoding.UTF8.GetString((byte[])Read(r, typeof(byte[])));
			if (type == typeof(int))
				return r.ReadInt32();
			if (type.IsEnum)
				return Enum.ToObject(type, r.ReadInt32());
			if (type == typeof(DateTime))
				return new DateTime(r.ReadInt64());
			if (type == typeof(Rectangle))
				return new Rectangle(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
			if (type == typeof(byte[]))
				return r.ReadBytes(r.ReadInt32());
			if (type.IsArray)
			{
				Array items = Array.CreateInstance(type.GetElementType(), r.ReadInt32());
				for (int i = 0; i < items.Length; i++)
					items.SetValue(Read(r, type.GetElementType()), i);
				return items;
			}

			object value = Activator.CreateInstance(type);
			foreach (FieldInfo f in Fields(type))
				f.SetValue(value, Read(r, f.FieldType));
			return value;
		}
	}
}
