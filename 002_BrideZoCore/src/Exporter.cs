/*
 * Turns a bitmap into PNG or JPEG bytes, then patches the encoded file so it records a resolution
 * of 96 dpi times the pixel scale. For PNG, a new pHYs chunk with its CRC-32 is spliced in after
 * IHDR. For JPEG, transparency is flattened onto white, the image is encoded, and a JFIF APP0
 * header is then rewritten or inserted. Each step returns null when the image is empty or the
 * encoder yields nothing, and the patchers return the input unchanged when they don't recognise
 * its structure.
 */
namespace BrideZo.Core;

using SkiaSharp;

public static class Exporter
{
    public static byte[]? Encode(SKBitmap image, ExportFormat format, double pixelScale = 1.0)
    {
        if (image.Width <= 0 || image.Height <= 0) return null;
        // A zero or negative scale falls back to 1, so the density is never zero; a scale of 2
        // gives 192 dpi.
        var dpi = ImageLoading.BaseDpi * (pixelScale > 0 ? pixelScale : 1);
        return format.IsJpeg ? EncodeJpeg(image, format.JpegQuality, dpi) : EncodePng(image, dpi);
    }

    private static byte[]? EncodePng(SKBitmap bitmap, double dpi)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        if (data is null) return null;
        return WithPngDensity(data.ToArray(), dpi);
    }

    private static byte[]? EncodeJpeg(SKBitmap bitmap, double quality, double dpi)
    {
        // SkiaSharp's JPEG encoder has no density option, so flatten onto a
        // white sheet (JPEG has no alpha) and set the resolution ourselves.
        using var flat = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(flat))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        using var image = SKImage.FromBitmap(flat);
        // Quality is a fraction that is clamped to 0–1 and scaled, so 0.85 becomes 85.
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, (int)Math.Round(Math.Clamp(quality, 0, 1) * 100));
        if (data is null) return null;
        return WithJfifDensity(data.ToArray(), dpi);
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    /// <summary>
    /// Covers the chunk type and data only, which is what a PNG chunk CRC is computed over; the
    /// start value and final inversion belong to that CRC definition.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in bytes) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }

    /// <summary>Insert (or replace) the pHYs chunk right after the IHDR chunk.</summary>
    internal static byte[] WithPngDensity(byte[] png, double dpi)
    {
        if (png.Length < 20) return png; // signature (8) + IHDR chunk minimum
        // At 96 dpi this is 96 / 0.0254 ≈ 3779.53, rounded to 3780; at 192 dpi it is 7559.
        var ppm = (uint)Math.Round(dpi / 0.0254); // pixels per metre
        // pHYs payload: x-ppm, y-ppm, unit (1 = metre), then the chunk CRC.
        var phys = new byte[21];
        // Chunk layout is a data length of 9, the type, the data, and then a CRC over bytes 4 to
        // 16, which are the type and data.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(phys, 9);
        phys[4] = (byte)'p'; phys[5] = (byte)'H'; phys[6] = (byte)'Y'; phys[7] = (byte)'s';
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(phys.AsSpan(8), ppm);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(phys.AsSpan(12), ppm);
        phys[16] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(phys.AsSpan(17), Crc32(phys.AsSpan(4, 13)));

        using var stream = new MemoryStream(png.Length + phys.Length);
        stream.Write(png, 0, 8);
        var offset = 8;
        var inserted = false;
        // Walks chunk by chunk, where each chunk is 12 bytes of length, type and CRC plus its
        // data; a length that reads as negative, or one that runs past the end, stops the walk.
        while (offset + 12 <= png.Length)
        {
            var length = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset));
            var chunkSize = 12 + length;
            if (length < 0 || offset + chunkSize > png.Length) break;
            var isPhys = png[offset + 4] == 'p' && png[offset + 5] == 'H'
                      && png[offset + 6] == 'Y' && png[offset + 7] == 's';
            if (!isPhys) stream.Write(png, offset, chunkSize); // drop any existing pHYs
            // The new chunk goes straight after IHDR, ahead of the image data; every pHYs already
            // in the file is skipped above, so the output holds exactly one.
            if (!inserted && png[offset + 4] == 'I' && png[offset + 5] == 'H'
                          && png[offset + 6] == 'D' && png[offset + 7] == 'R')
            {
                stream.Write(phys, 0, phys.Length);
                inserted = true;
            }
            offset += chunkSize;
        }
        // Unreadable PNG structure: better to ship the undisturbed bytes.
        return inserted ? stream.ToArray() : png;
    }

    /// <summary>Make (or rewrite) the JFIF header so its resolution is in dots per inch.</summary>
    internal static byte[] WithJfifDensity(byte[] jpeg, double dpi)
    {
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return jpeg; // not a JPEG
        var density = (ushort)Math.Clamp((int)Math.Round(dpi), 1, 65535);
        // A JFIF header is recognised only when it is the first segment after the start-of-image
        // marker; the unit is at byte 13 and the two densities are at bytes 14 and 16.
        var isJfif = jpeg.Length >= 20 && jpeg[2] == 0xFF && jpeg[3] == 0xE0
                  && jpeg[6] == 'J' && jpeg[7] == 'F' && jpeg[8] == 'I' && jpeg[9] == 'F' && jpeg[10] == 0;
        if (isJfif)
        {
            // Works on a clone so the encoder's buffer is left untouched.
            var copy = (byte[])jpeg.Clone();
            copy[13] = 1; // density unit = dots per inch
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(copy.AsSpan(14), density);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(copy.AsSpan(16), density);
            return copy;
        }
        // Otherwise builds an 18-byte APP0 segment: marker, a length of 16 that counts itself but
        // not the marker, the identifier, version bytes, a dots-per-inch unit, both densities and
        // a zero thumbnail size. It is placed right after the start-of-image marker, which shifts
        // the rest of the file by 18 bytes.
        var app0 = new byte[18];
        app0[0] = 0xFF; app0[1] = 0xE0;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(app0.AsSpan(2), 16);
        app0[4] = (byte)'J'; app0[5] = (byte)'F'; app0[6] = (byte)'I'; app0[7] = (byte)'F'; app0[8] = 0;
        app0[9] = 1; app0[10] = 1; app0[11] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(app0.AsSpan(12), density);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(app0.AsSpan(14), density);
        var output = new byte[jpeg.Length + app0.Length];
        output[0] = 0xFF; output[1] = 0xD8;
        Buffer.BlockCopy(app0, 0, output, 2, app0.Length);
        Buffer.BlockCopy(jpeg, 2, output, 2 + app0.Length, jpeg.Length - 2);
        return output;
    }
}
