/*
 * Holds up to 32 rendered redaction images, keyed by integer region, style and amount, and evicts
 * the oldest inserted key first. Every read and write takes the same lock.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>Small in-memory cache keyed by region + filter. No disk I/O.</summary>
public sealed class BlurCache
{
    internal readonly record struct Key(int X, int Y, int W, int H, BlurStyle Style, int Amount);

    private const int Capacity = 32;
    private readonly object gate = new();
    private readonly Dictionary<Key, SKImage> entries = new();
    private readonly List<Key> order = new();

    internal SKImage? Image(Key key)
    {
        lock (gate)
            return entries.TryGetValue(key, out var image) ? image : null;
    }

    internal void Store(SKImage image, Key key)
    {
        lock (gate)
        {
            // Overwriting an existing key keeps its original place in the eviction order, so
            // replacing an entry does not make it newer.
            if (!entries.ContainsKey(key)) order.Add(key);
            entries[key] = image;
            while (order.Count > Capacity)
            {
                entries.Remove(order[0]);
                order.RemoveAt(0);
            }
        }
    }
}
