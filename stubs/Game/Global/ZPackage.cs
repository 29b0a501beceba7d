// Stand-in for the game's ZPackage: a byte buffer written and read in order (the network's message format).
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos) => m_stream.Position = pos;

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(ulong value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(byte value) => m_writer.Write(value);
    public void Write(char value) => m_writer.Write(value);
    public void Write(short value) => m_writer.Write(value);
    /// <summary>
    /// A null string is written as an empty one in this stub, unlike the game, which passes it
    /// straight to BinaryWriter, which throws on null.
    /// </summary>
    public void Write(string value) => m_writer.Write(value ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Vector2s v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public char ReadChar() => m_reader.ReadChar();
    public short ReadShort() => m_reader.ReadInt16();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        // A buffer shorter than the stated length throws here in this stub, unlike the game, which
        // returns whatever fewer bytes ReadBytes gives.
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length < length) throw new EndOfStreamException();
        return data;
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2s ReadVector2s()
    {
        short x = m_reader.ReadInt16();
        short y = m_reader.ReadInt16();
        return new Vector2s(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }
}
