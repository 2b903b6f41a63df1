/*
 * Pairs a Skia bitmap with a name under a Guid identity. Equality and hashing use only the Id, so
 * two instances with the same Id match even when their bitmaps or names differ, and the
 * two-argument constructor always makes a new Id.
 */
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>
/// One sticker image. Identity is its <see cref="Id"/>.
/// </summary>
public sealed class StickerImage : IEquatable<StickerImage>
{
    public Guid Id { get; }
    public SKBitmap Image { get; }
    public string Name { get; }

    public StickerImage(SKBitmap image, string name) : this(Guid.NewGuid(), image, name) { }
    public StickerImage(Guid id, SKBitmap image, string name)
    {
        Id = id;
        Image = image;
        Name = name;
    }

    public bool Equals(StickerImage? other) => other != null && Id == other.Id;
    public override bool Equals(object? obj) => Equals(obj as StickerImage);
    public override int GetHashCode() => Id.GetHashCode();
}
