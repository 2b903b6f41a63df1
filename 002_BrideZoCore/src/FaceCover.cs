/*
 * Models the ways a detected face can be hidden as a closed set of records. It also turns a face
 * box and sticker art into a sized, centred sticker annotation, or a pool into a list of random
 * sticker picks.
 */
namespace BrideZo.Core;

/// <summary>How detected faces in the captured image are hidden on export.</summary>
public abstract record FaceCover
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so the set of cover kinds
    /// is fixed here.
    /// </summary>
    private FaceCover()
    {
    }

    public sealed record Blur(BlurStyle Style) : FaceCover;

    public sealed record Sticker(StickerSource Source) : FaceCover;

    public sealed record RandomStickers(IReadOnlyList<StickerSource> Pool) : FaceCover
    {
        /// <summary>
        /// Compares pool contents in order, because record equality would compare the list by
        /// reference; the hash folds the same elements, so the two stay consistent.
        /// </summary>
        public bool Equals(RandomStickers? other) => other is not null && Pool.SequenceEqual(other.Pool);

        public override int GetHashCode() => Pool.Aggregate(17, (hash, s) => hash * 31 + s.GetHashCode());
    }

    /// <summary>
    /// A single shared instance stands for this case, while its record type stays internal.
    /// </summary>
    public static readonly FaceCover FilledEllipse = new FilledEllipseCover();

    internal sealed record FilledEllipseCover : FaceCover;

    internal static Annotation StickerAnnotation(StickerSource source, RectD face)
    {
        var annotation = new Annotation(AnnotationKind.Sticker) { Sticker = source };
        // A 100×80 face with 2:1 art gives q = 150 and a base of 150×75. The scale is 92/75 ≈
        // 1.23, so the sticker is about 184×92, centred on the face.
        var q = Math.Max(face.Width, face.Height) * 1.5;
        var aspect = Math.Max(0.05, source.AspectRatio);
        // The art's long side spans the cover size; the short side follows the aspect ratio.
        var baseSize = aspect >= 1 ? new SizeD(q, q / aspect) : new SizeD(q * aspect, q);
        // Never shrink below a 1.15× cover even for very wide or tall art.
        var scale = Math.Max(1.0, Math.Max(face.Width * 1.15 / baseSize.Width, face.Height * 1.15 / baseSize.Height));
        var size = new SizeD(baseSize.Width * scale, baseSize.Height * scale);
        annotation.Frame = new RectD(
            face.MidX - size.Width / 2,
            face.MidY - size.Height / 2,
            size.Width,
            size.Height);
        return annotation;
    }

    internal static List<StickerSource> RandomPicks(int count, IReadOnlyList<StickerSource> pool, Random? random = null)
    {
        random ??= Random.Shared;
        var picks = new List<StickerSource>();
        if (pool.Count == 0) return picks;
        // Whole shuffled batches are appended, so each source appears once per pass through the
        // pool; a count of zero or less returns an empty list.
        while (picks.Count < count)
        {
            // Fisher-Yates shuffle of a batch drawn from the pool.
            var batch = pool.ToList();
            for (var i = batch.Count - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (batch[i], batch[j]) = (batch[j], batch[i]);
            }
            // Keep repeats rare even across batch boundaries when one exists.
            if (batch.Count > 1 && picks.Count > 0 && batch[0].Equals(picks[^1]))
                (batch[0], batch[^1]) = (batch[^1], batch[0]);
            picks.AddRange(batch);
        }
        return picks.Take(count).ToList();
    }
}
