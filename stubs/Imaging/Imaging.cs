// Stands in for the Windows.Graphics.Imaging pieces the app calls: BitmapDecoder (a cover's pixels,
// scaled, for its accent colour) and SoftwareBitmap (screen pixels handed to OCR). Pictures are
// decoded and encoded with SkiaSharp, the version Avalonia brings.
using System.Runtime.InteropServices;
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>Pixel layouts; only four bytes a pixel, blue first, is offered.</summary>
public enum BitmapPixelFormat { Bgra8 = 87 }

public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

public enum ExifOrientationMode { IgnoreExifOrientation = 0, RespectExifOrientation = 1 }

public enum ColorManagementMode { DoNotColorManage = 0, ColorManageToSRgb = 1 }

/// <summary>The size pixels are scaled to; 0 keeps the picture's own.</summary>
public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
}

/// <summary>Decoded pixels, handed over once.</summary>
public sealed class PixelDataProvider(byte[] pixels)
{
    public byte[] DetachPixelData() => pixels;
}

/// <summary>Decodes an encoded picture (PNG, JPEG, …) from a stream.</summary>
public sealed class BitmapDecoder
{
    private readonly byte[] encoded;
    private BitmapDecoder(byte[] encoded) => this.encoded = encoded;

    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        var bytes = ((BytesStream)stream).Bytes;
        using var check = SKCodec.Create(new SKMemoryStream(bytes))
            ?? throw new InvalidDataException("not a picture this decoder knows");
        return Task.FromResult(new BitmapDecoder(bytes));
    }

    /// <summary>The pixels, scaled as the transform says. Orientation and colour profile are left as stored.</summary>
    public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat format, BitmapAlphaMode alpha,
        BitmapTransform transform, ExifOrientationMode exif, ColorManagementMode color)
    {
        using var bmp = SKBitmap.Decode(encoded) ?? throw new InvalidDataException("the picture does not decode");
        var info = new SKImageInfo(transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : bmp.Width,
            transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : bmp.Height, SKColorType.Bgra8888,
            alpha switch { BitmapAlphaMode.Straight => SKAlphaType.Unpremul, BitmapAlphaMode.Ignore => SKAlphaType.Opaque, _ => SKAlphaType.Premul });
        using var scaled = new SKBitmap(info);
        if (!bmp.ScalePixels(scaled, SKFilterQuality.Medium)) throw new InvalidOperationException("the picture could not be scaled");
        return Task.FromResult(new PixelDataProvider(scaled.GetPixelSpan().ToArray()));
    }
}

/// <summary>Pixels in memory, four bytes each, blue first; zeroed when disposed.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal byte[] Pixels { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }

    private SoftwareBitmap(byte[] pixels, int width, int height) { Pixels = pixels; PixelWidth = width; PixelHeight = height; }

    public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
    {
        var bytes = ((BytesStream)source).Bytes;
        if (bytes.Length < checked(width * height * 4)) throw new ArgumentException("the buffer is smaller than the picture");
        return new SoftwareBitmap(bytes[..(width * height * 4)], width, height);
    }

    /// <summary>Writes the pixels as a PNG file.</summary>
    internal void WritePng(string path)
    {
        using var bmp = new SKBitmap(new SKImageInfo(PixelWidth, PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        Marshal.Copy(Pixels, 0, bmp.GetPixels(), Pixels.Length);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(path);
        data.SaveTo(file);
    }

    public void Dispose() => Array.Clear(Pixels);
}
