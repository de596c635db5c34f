// Stands in for the game's network data pieces: ZPackage (a binary buffer that values are written
// to and read back from, in order), ZDOID (an object's id: creator user and a counter) and the
// stable string hash used to key RPC names and ZDO values.
using System;
using System.IO;
using System.Text;

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    public readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(ZPackage package) => Write(package.GetArray());

    // A byte array goes with its length first, as an int.
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => ReadByteArray(ReadInt());

    // Exactly count bytes, no length prefix; throws when the package holds fewer.
    public byte[] ReadByteArray(int count)
    {
        var bytes = m_reader.ReadBytes(count);
        if (bytes.Length != count) throw new EndOfStreamException();
        return bytes;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
}

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>, IComparable
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    // Ordered by the creating peer, then by id.
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public int CompareTo(object obj) => obj is ZDOID other ? CompareTo(other) : 1;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class StringExtensionMethods
{
    // A hash that stays the same across runs and machines (FNV-1a over the UTF-8 bytes), unlike
    // string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(str))
                hash = (hash ^ b) * 16777619;
            return (int)hash;
        }
    }
}
