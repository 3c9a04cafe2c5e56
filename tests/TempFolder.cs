using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace LookAtThis.Tests;

/// <summary>A folder of one test's own under the system's temporary folder, deleted with all it holds
/// when the test ends (xunit makes a new test class, so a new folder, for every test).</summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("LookAtThis.Tests.").FullName;

    /// <summary>Writes <paramref name="bytes"/> to <paramref name="name"/>, a path relative to the root.</summary>
    public string File(string name, byte[] bytes)
    {
        var path = Path.Combine(Root, name);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { } // a file still held open elsewhere: the system's temp cleaning takes it
    }
}

/// <summary>Byte builders for the hand-made file headers.</summary>
internal static class Bytes
{
    public static byte[] Cat(params byte[][] parts) => [.. parts.SelectMany(p => p)];
    public static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
    public static byte[] Zeros(int count) => new byte[count];

    public static byte[] Be16(int value) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)value); return b; }
    public static byte[] Be32(int value) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); return b; }
    public static byte[] Le16(int value) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value); return b; }
    public static byte[] Le32(int value) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); return b; }
    public static byte[] Le24(int value) => Le32(value)[..3];
}
