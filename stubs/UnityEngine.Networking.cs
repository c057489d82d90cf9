// Stands in for the engine's legacy networking (UnityEngine.Networking): the host is always the
// server, and NetworkWriter/NetworkReader really write and read a byte buffer, in the engine's
// layout (little-endian numbers, one byte per bool).
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // The host runs the game as its own server.
        public static bool active => true;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }

        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write((byte)(value ? 1 : 0));
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }

        public byte ReadByte() => reader.ReadByte();
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadByte() != 0;
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    }
}
