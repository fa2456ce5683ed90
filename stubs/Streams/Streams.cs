// Stands in for the Windows.Storage.Streams pieces the app reads cover art and hands pixels
// through: IBuffer, the random-access stream interfaces, a file's stream reference and DataReader.
// Everything is held in memory: a stream here is a byte array and a position.
namespace Windows.Storage.Streams;

/// <summary>Bytes handed between Windows Runtime calls.</summary>
public interface IBuffer
{
    uint Length { get; }
}

/// <summary>A stream to read from.</summary>
public interface IInputStream : IDisposable { }

/// <summary>A stream with a size that can be read from any offset.</summary>
public interface IRandomAccessStream : IInputStream
{
    ulong Size { get; }
    void Seek(ulong position);
    IInputStream GetInputStreamAt(ulong position);
}

/// <summary>A random-access stream as a reference opens it.</summary>
public interface IRandomAccessStreamWithContentType : IRandomAccessStream { }

/// <summary>Something that can be opened as a stream later, such as a track's cover.</summary>
public interface IRandomAccessStreamReference
{
    Task<IRandomAccessStreamWithContentType> OpenReadAsync();
}

/// <summary>Reads bytes off an input stream: LoadAsync fetches them, ReadBytes hands them over.</summary>
public sealed class DataReader(IInputStream input) : IDisposable
{
    private readonly BytesStream stream = (BytesStream)input;
    private readonly Queue<byte> loaded = new();

    /// <summary>Loads up to count bytes from the stream; says how many it got.</summary>
    public Task<uint> LoadAsync(uint count)
    {
        var got = stream.Read(count);
        foreach (var b in got) loaded.Enqueue(b);
        return Task.FromResult((uint)got.Length);
    }

    /// <summary>Fills value from the loaded bytes; throws when fewer are loaded.</summary>
    public void ReadBytes(byte[] value)
    {
        if (value.Length > loaded.Count) throw new InvalidOperationException("fewer bytes loaded than asked for");
        for (int i = 0; i < value.Length; i++) value[i] = loaded.Dequeue();
    }

    public void Dispose() => loaded.Clear();
}

/// <summary>Bytes in memory as a random-access stream.</summary>
internal sealed class BytesStream(byte[] bytes, ulong position = 0) : IRandomAccessStreamWithContentType, IBuffer
{
    internal byte[] Bytes { get; } = bytes;
    private ulong position = position;

    public ulong Size => (ulong)Bytes.Length;
    public uint Length => (uint)Bytes.Length;
    public void Seek(ulong to) => position = Math.Min(to, Size);
    public IInputStream GetInputStreamAt(ulong at) => new BytesStream(Bytes, Math.Min(at, Size));

    /// <summary>Up to count bytes from the position on, moving past them.</summary>
    internal byte[] Read(uint count)
    {
        var n = (int)Math.Min(count, Size - position);
        var part = Bytes.AsSpan((int)position, n).ToArray();
        position += (ulong)n;
        return part;
    }

    public void Dispose() { }
}

/// <summary>A file, opened when asked: its whole content read into memory.</summary>
internal sealed class FileReference(string path) : IRandomAccessStreamReference
{
    public async Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        => new BytesStream(await File.ReadAllBytesAsync(path));
}
