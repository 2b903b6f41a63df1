/*
 * Wraps either an emoji string or a StickerImage, and is built only through the Emoji and Image
 * factories. Equality, hashing and ToString check the emoji first and fall back to the image.
 */
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>What a placed sticker is drawn with: an emoji or an image.</summary>
public sealed class StickerSource : IEquatable<StickerSource>
{
    private readonly string? emoji;
    private readonly StickerImage? image;

    private StickerSource(string? emoji, StickerImage? image)
    {
        this.emoji = emoji;
        this.image = image;
    }

    public static StickerSource Emoji(string emoji) => new(emoji, null);
    public static StickerSource Image(StickerImage image) => new(null, image);

    public string? AsEmoji => emoji;
    public StickerImage? AsImage => image;
    /// <summary>
    /// The image ratio is width over height, so 200 by 100 gives 2. A missing image or a zero
    /// height falls back to 1.
    /// </summary>
    public double AspectRatio => emoji != null ? EmojiRendering.AspectRatio(emoji)
        : image is { Image.Height: > 0 } ? (double)image.Image.Width / image.Image.Height : 1d;

    public bool Equals(StickerSource? other)
    {
        if (ReferenceEquals(this, other)) { return true; }
        if (other is null) { return false; }
        // An emoji compares by string and an image compares by Id. Two sources with neither set
        // are unequal unless they are the same object.
        return emoji != null ? other.emoji == emoji
            : image != null && image.Equals(other.image);
    }

    public override bool Equals(object? obj) => Equals(obj as StickerSource);
    public override int GetHashCode() => emoji != null ? emoji.GetHashCode() : image?.GetHashCode() ?? 0;
    public override string ToString() => emoji != null ? $"Emoji({emoji})" : $"Image({image?.Name})";
}
