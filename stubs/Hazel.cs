// Stand-in for the game's network library (Hazel): little-endian message writers and readers, with
// strings as a 7-bit length prefix and UTF-8. It opens no connection.
using System.Text;

namespace Hazel;

public enum SendOption : byte { None, Reliable }

public sealed class MessageWriter
{
	private readonly MemoryStream stream = new();
	private readonly BinaryWriter writer;

	public MessageWriter() => writer = new BinaryWriter(stream, Encoding.UTF8);

	public void Write(bool value) => writer.Write(value);
	public void Write(byte value) => writer.Write(value);
	public void Write(ushort value) => writer.Write(value);
	public void Write(uint value) => writer.Write(value);
	public void Write(float value) => writer.Write(value);
	public void Write(string value) => writer.Write(value);

	public byte[] ToByteArray()
	{
		writer.Flush();
		return stream.ToArray();
	}
}

/// <summary>
/// Reads one message; Length and Position count over its own payload.
/// </summary>
public sealed class MessageReader
{
	private readonly BinaryReader reader;

	private MessageReader(byte[] payload) => reader = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);

	public static MessageReader Get(byte[] payload) => new(payload);

	public int Length => (int)reader.BaseStream.Length;
	public int Position => (int)reader.BaseStream.Position;

	public bool ReadBoolean() => reader.ReadBoolean();
	public byte ReadByte() => reader.ReadByte();
	public ushort ReadUInt16() => reader.ReadUInt16();
	public uint ReadUInt32() => reader.ReadUInt32();
	public float ReadSingle() => reader.ReadSingle();
	public string ReadString() => reader.ReadString();
}
