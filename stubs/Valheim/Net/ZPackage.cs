// Stand-in for the game itself: ZPackage, the byte buffer that RPC arguments and saved data travel in.
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes and reads values in one MemoryStream through a UTF-8 BinaryWriter and BinaryReader that
/// share its position, so reading follows writing only once the position is reset, as the
/// byte-array constructor does.
/// </summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
}
