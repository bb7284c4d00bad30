// Stand-in for the game's ZPackage: values written in order to a byte stream and read back in the same order.
using System.IO;

public class ZPackage
{
    public readonly MemoryStream m_stream = new MemoryStream();
    public readonly BinaryWriter m_writer;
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

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
    public void Write(UnityEngine.Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public UnityEngine.Vector3 ReadVector3() => new UnityEngine.Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public void Write(byte[] value) { m_writer.Write(value.Length); m_writer.Write(value); }

    public void WriteCompressed(ZPackage package)
    {
        var packed = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionLevel.Fastest)) gzip.Write(package.GetArray(), 0, package.Size());
        Write(packed.ToArray());
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(Vector2i value) { m_writer.Write(value.x); m_writer.Write(value.y); }

    /// <summary>
    /// Only these reads exist here, while the game's ZPackage can also read back longs and byte
    /// arrays, which this stub writes but cannot read.
    /// </summary>
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
}
