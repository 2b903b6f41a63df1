/*
 * Turns image bytes into Bgra8888/Premul SkiaSharp bitmaps and picks a display scale from the
 * resolution stored in the file. Load(path) reads the file and hands the bytes to Load(bytes),
 * which decodes with SKCodec. Load(bytes) then reads the DPI straight from the raw bytes,
 * independently of the decoder. ReadDpi chooses the PNG or JPEG walker by the leading magic bytes,
 * and ScaleFor maps the DPI to a multiple of 0.25 that is never below 1. Normalize brings bitmaps
 * from other sources to the same pixel format so later drawing code sees one layout.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>A decoded image: Bgra8888/Premul pixels, image pixels per screen point, and its name.</summary>
public sealed record LoadedImage(SKBitmap Image, double Scale, string Name);

public static class ImageLoading {
    /// <summary>
    /// The resolution that maps to scale 1; ScaleFor divides the stored DPI by it.
    /// </summary>
    internal const double BaseDpi = 96.0;

    public static LoadedImage? Load(string path) {
        // Read and access failures turn into null, as a failed decode does. The image name is the
        // file name without its folder or extension.
        try { return Load(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>BMP·PNG·JPEG·GIF·WebP 바이트를 디코드한다. 서식은 바이트 머리로 고른다(확장자 무관).</summary>
    public static LoadedImage? Load(byte[] data, string name = "clipboard") {
        // Empty input is rejected before any SkiaSharp object is created.
        if (data.Length == 0) return null;
        using var skData = SKData.CreateCopy(data);
        using var codec = SKCodec.Create(skData);
        if (codec is null) return null;
        // 프레임이 여럿인 GIF 는 첫 프레임으로 굳는다.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // Decoding into an explicit info converts the source into Bgra8888 with premultiplied
        // alpha, whatever its native format.
        var bitmap = SKBitmap.Decode(codec, info);
        if (bitmap is null) return null;
        // A missing or unreadable DPI gives scale 1. The caller receives the bitmap inside
        // LoadedImage.
        return new LoadedImage(bitmap, ScaleFor(ReadDpi(data)), name);
    }

    /// <summary>
    /// 다른 서식의 비트맵을 Load 와 같은 Bgra8888/Premul 로 맞춘다. 이미 그 서식이면 그대로 돌려준다.
    /// </summary>
    internal static SKBitmap Normalize(SKBitmap bitmap) {
        // In this case the argument itself comes back, so a caller must compare references before
        // disposing either bitmap.
        if (bitmap.ColorType == SKColorType.Bgra8888 && bitmap.AlphaType == SKAlphaType.Premul) return bitmap;
        var copy = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(copy);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(bitmap, 0, 0);
        return copy;
    }

    /// <summary>
    /// 출력 비율(이미지 px/작업 px)을 고른다. 0.25 로 양자화하고 1 보다 작게 두지 않는다.
    /// DPI 가 없거나 잘못되면 1 이다.
    /// </summary>
    internal static double ScaleFor(double? dpi)
        => dpi is > 0 and var value and not double.PositiveInfinity
        ? Math.Max(1.0, Math.Round(value / BaseDpi * 4.0, MidpointRounding.AwayFromZero) / 4.0)
        : 1.0;

    // 서식 = 머리(매직). 알 수 없는 머리면 DPI 는 없다.
    internal static double? ReadDpi(byte[] data) {
        // A PNG whose walker finds no pHYs still returns null here, so the check falls no further.
        if (IsPng(data)) return ReadPngDpi(data);
        // The first two bytes are the JPEG start-of-image marker.
        if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8) return ReadJpegDpi(data);
        return null;
    }

    // === PNG: pHYs 청크가 단위까지 적어 둔다 ===
    private static bool IsPng(byte[] d) => d.Length > 8 && d[0] == 137 && d[1] == 80 && d[2] == 78 && d[3] == 71
        && d[4] == 13 && d[5] == 10 && d[6] == 26 && d[7] == 10;

    private static double? ReadPngDpi(byte[] d) {
        // Chunks begin right after the 8-byte signature.
        int i = 8;
        while (i <= d.Length - 8) {
            // Each chunk is laid out as a 4-byte big-endian length, a 4-byte ASCII type, the data,
            // and a 4-byte CRC.
            long length = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(i));
            string type = Encoding.ASCII.GetString(d, i + 4, 4);
            int data = i + 8;
            // pHYs holds pixels per unit for X (4 bytes), then Y (4 bytes), then a unit byte at
            // offset 8. Only X is used.
            if (type == "pHYs" && length >= 9 && data + 9 <= d.Length) {
                uint px = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(data)); // 픽셀/단위
                if (d[data + 8] != 1 || px <= 0) return null;                   // 단위 1 = 미터제
                // For example, 3780 px/m gives 96.012 DPI and scale 1.0. A value of 5669 gives
                // about 144 DPI, and 144/96×4 = 6 rounds to a scale of 1.5.
                return px * 0.0254;                                              // m → inch
            }
            if (type is "IDAT" or "IEND") return null;                          // 이후엔 치수 정보가 없다
            // The next chunk starts after the data and the 4 CRC bytes. A huge length is clamped
            // to int.MaxValue, which then fails the loop test.
            i = checked((int)Math.Min(int.MaxValue, data + length + 4));
        }
        return null;
    }

    // === JPEG: JFIF(APP0) 의 밀도, 없으면 Exif(APP1)의 XResolution+단위 ===
    private static double? ReadJpegDpi(byte[] d) {
        double? exif = null;
        // Scanning starts after the 2-byte SOI.
        int i = 2;
        while (i + 4 <= d.Length) {
            // Bytes before the next 0xFF are skipped one at a time.
            if (d[i] != 0xFF) { i++; continue; }
            byte marker = d[i + 1];
            if (marker == 0xFF) { i++; continue; }      // 패딩 바이트
            // SOI, RST0–RST7 and TEM carry no length field, so only their 2 marker bytes are
            // skipped.
            if (marker == 0xD8 || marker is >= 0xD0 and <= 0xD7 || marker == 0x01) { i += 2; continue; }
            if (marker == 0xDA || marker == 0xD9) break; // SOS/EOI: 메타데이터 끝
            // The segment length counts its own 2 bytes but not the marker, so the next marker
            // sits at i + 2 + length.
            int length = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(i + 2));
            int data = i + 4, next = i + 2 + length;
            if (next > d.Length || length < 2) break;
            if (marker == 0xE0 && length >= 16 && d[data] == 'J' && d[data + 1] == 'F' && d[data + 2] == 'I' && d[data + 3] == 'F' && d[data + 4] == 0) {
                byte units = d[data + 7]; // 0=모름 1=DPI 2=DPCM
                ushort x = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(data + 8));
                // JFIF density returns at once and so beats any Exif value. Units 0 (aspect ratio
                // only) fall through and keep scanning.
                if (units == 1 && x > 0) return x;           // DPI
                if (units == 2 && x > 0) return x * 2.54;     // dot/cm → inch
            }
            else if (marker == 0xE1 && exif is null && length >= 8 && d[data] == 'E' && d[data + 1] == 'x' && d[data + 2] == 'i' && d[data + 3] == 'f') {
                // The 6 bytes "Exif\0\0" precede the TIFF header. Only the first Exif APP1 is
                // read, because exif stays set afterwards.
                exif = ReadExifDpi(d, data + 6, next);        // "Exif\0\0" 다음이 TIFF 머리
            }
            i = next;
        }
        return exif;
    }

    private static double? ReadExifDpi(byte[] d, int tiff, int end) {
        // The 8-byte TIFF header holds the byte order, the value 42, and the offset of the first
        // IFD.
        if (tiff + 8 > end) return null;
        bool little = d[tiff] == 'I' && d[tiff + 1] == 'I';
        bool big = d[tiff] == 'M' && d[tiff + 1] == 'M';
        if (!little && !big) return null;
        ushort U16(int at) => little ? BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)) : BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(at));
        uint U32(int at) => little ? BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at));
        // All TIFF offsets are relative to the header start, not to the file.
        long ifd = tiff + (long)U32(tiff + 4);
        if (ifd + 2 > end) return null;
        ushort count = U16((int)ifd);
        double? x = null;
        int unit = 2; // TIFF 기본은 inch
        for (int k = 0; k < count; k++) {
            // Each IFD entry is 12 bytes: tag, type, count, then a 4-byte value or offset.
            int entry = (int)ifd + 2 + k * 12;
            if (entry + 12 > end) break;
            ushort tag = U16(entry);
            if (tag == 0x011A) {                           // XResolution (RATIONAL)
                // A RATIONAL takes 8 bytes, too many for the value field, so the field holds an
                // offset to the numerator and denominator.
                long off = tiff + (long)U32(entry + 8);
                if (off + 8 <= end) {
                    uint num = U32((int)off), den = U32((int)off + 4);
                    if (den > 0) x = (double)num / den;
                }
            }
            else if (tag == 0x0128) {                      // ResolutionUnit
                // A SHORT value sits in the first 2 bytes of the value field, read in the file's
                // byte order.
                unit = U16(entry + 8);                     // 1=사용안함 2=inch 3=cm
            }
        }
        // Centimetre resolutions are converted to inches. Unit 1 or any other value is taken as
        // inches. For example, 72/1 with unit 2 gives 72 DPI, and ScaleFor raises the resulting
        // 0.75 to 1.
        return x is > 0 ? unit == 3 ? x * 2.54 : x : null;
    }
}
