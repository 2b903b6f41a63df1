/*
 * Describes an arrow as body and head point lists, compared point by point; hashing uses only the
 * two counts.
 */
using System.Linq;

namespace BrideZo.Core;
public sealed record ArrowShape(IReadOnlyList<PointD> Body, IReadOnlyList<PointD> Head)
{
    public bool Equals(ArrowShape? other)
        => other is not null && Body.SequenceEqual(other.Body) && Head.SequenceEqual(other.Head);

    public override int GetHashCode() => HashCode.Combine(Body.Count, Head.Count);
}
