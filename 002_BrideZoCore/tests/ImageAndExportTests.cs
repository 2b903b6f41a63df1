/*
 * Checks loading and export together. Exporter writes PNG and JPEG with a density that
 * ImageLoading reads back as a pixel scale. Unreadable input loads as null, and
 * EditorDocument.Write picks the encoder from the file extension.
 */
namespace BrideZo.Core.Tests;

public class ImageAndExportTests
{
    [Fact]
    public void Loads_png_jpeg_and_webp_from_bytes_and_files_with_the_dpi_as_scale()
    {
        using var source = TestImages.Checker(40, 20);
        using var dir = new TempDir();
        // Exporter writes the density: scale 2 → 192 dpi, which loads back as scale 2.
        var png = Exporter.Encode(source, ExportFormat.Png, 2)!;
        var jpeg = Exporter.Encode(source, ExportFormat.Jpeg, 1.5)!;
        File.WriteAllBytes(dir.File("shot.png"), png);

        var fromFile = ImageLoading.Load(dir.File("shot.png"))!;
        // A file load takes its name from the file name without extension and decodes to BGRA.
        Assert.Equal(("shot", 2.0, 40, 20), (fromFile.Name, fromFile.Scale, fromFile.Image.Width, fromFile.Image.Height));
        Assert.Equal(SKColorType.Bgra8888, fromFile.Image.ColorType);
        Assert.Equal(1.5, ImageLoading.Load(jpeg)!.Scale);
        // The WebP is encoded by TestImages, not Exporter, and loads at scale 1 under the name
        // passed in.
        var webp = ImageLoading.Load(TestImages.Encode(source, SKEncodedImageFormat.Webp), "web")!;
        Assert.Equal(("web", 1.0, 40), (webp.Name, webp.Scale, webp.Image.Width));
    }

    [Fact]
    public void Undecodable_or_missing_input_gives_null()
    {
        using var dir = new TempDir();
        Assert.Null(ImageLoading.Load([]));
        Assert.Null(ImageLoading.Load("not an image"u8.ToArray()));
        Assert.Null(ImageLoading.Load(dir.File("missing.png")));
        // Empty bytes, text, a missing file and a directory path all load as null.
        Assert.Null(ImageLoading.Load(dir.Path));
    }

    [Fact]
    public void Png_export_carries_one_density_chunk_and_jpeg_flattens_alpha_on_white()
    {
        using var clear = TestImages.Solid(8, 8, SKColors.Transparent);
        var png = Exporter.Encode(clear, ExportFormat.Png, 2)!;
        // Re-stamping a PNG that already has a density replaces its pHYs chunk instead of adding a
        // second. 96 dpi reads back as scale 1.
        var twice = Exporter.WithPngDensity(png, 96);
        Assert.Equal(1, CountChunks(twice, "pHYs"));
        Assert.Equal(1.0, ImageLoading.Load(twice)!.Scale);

        var jpeg = ImageLoading.Load(Exporter.Encode(clear, ExportFormat.JpegWithQuality(0.8), 1)!)!;
        var pixel = jpeg.Image.GetPixel(4, 4);
        // JPEG has no alpha, so the fully transparent image comes back opaque and near-white.
        Assert.True(pixel.Red > 245 && pixel.Alpha == 255);
    }

    [Fact]
    public void Document_write_picks_the_format_from_the_extension_and_leaves_no_temporary()
    {
        using var dir = new TempDir();
        var doc = new EditorDocument(TestImages.Loaded(scale: 2));
        doc.Write(dir.File("out.JPEG"));
        doc.Write(dir.File("out.png"));

        // A JPEG stream starts with 0xFF and the PNG signature with 0x89; the upper-case JPEG
        // extension still selects JPEG.
        Assert.Equal(0xFF, File.ReadAllBytes(dir.File("out.JPEG"))[0]);
        Assert.Equal(0x89, File.ReadAllBytes(dir.File("out.png"))[0]);
        Assert.Equal(2.0, ImageLoading.Load(dir.File("out.png"))!.Scale);
        // Exactly two files means no temporary file was left behind.
        Assert.Equal(2, Directory.GetFiles(dir.Path).Length);
    }

    [Theory]
    [InlineData("jpg", true)]
    [InlineData("JPEG", true)]
    [InlineData("bmp", false)]
    public void Format_for_extension(string extension, bool jpeg) =>
        Assert.Equal(jpeg, ExportFormat.ForExtension(extension).IsJpeg);

    static int CountChunks(byte[] png, string type)
    {
        int count = 0;
        // Chunks follow the 8-byte signature. Each has a 4-byte big-endian length, a 4-byte type,
        // the data and a 4-byte CRC, hence the step of 12 plus length. The loop stops when no full
        // length-and-type header remains.
        for (int at = 8; at + 8 <= png.Length;)
        {
            int length = (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
            if (System.Text.Encoding.ASCII.GetString(png, at + 4, 4) == type) count++;
            at += 12 + length;
        }
        return count;
    }
}
