// Stands in for Windows.Security.Cryptography.CryptographicBuffer, of which the app only turns a
// byte array into an IBuffer (the screenshot's pixels, on their way to SoftwareBitmap).
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography;

public static class CryptographicBuffer
{
    /// <summary>A buffer holding a copy of the bytes.</summary>
    public static IBuffer CreateFromByteArray(byte[] value) => new BytesStream((byte[])value.Clone());
}
