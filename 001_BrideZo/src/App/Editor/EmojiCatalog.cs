/*
 * Holds the fixed emoji palette as an ordered list of categories, each with an id, a button symbol
 * and its stamps. From that list it derives a pool of faces and animals for random picks. Category
 * titles go through Loc.L for known ids and fall back to the raw id. Static fields initialize in
 * declaration order, so Categories is filled before RandomFacePool reads it.
 */
using System.Collections.Generic;
using System.Linq;
using BrideZo.Core;

namespace BrideZo.App.Editor;

/// <summary>
/// The emoji stamps the editor can place, grouped by category.
/// </summary>
public static class EmojiCatalog
{
    /// <summary>
    /// One palette group. `Symbol` is what the category button wears.
    /// </summary>
    public sealed record Category(string Id, string Symbol, IReadOnlyList<string> Emojis)
    {
        /// <summary>
        /// Only the six listed ids are looked up through Loc.L. A category id not added here shows
        /// its raw id as the title.
        /// </summary>
        public string Title => Id switch
        {
            "표시" => Loc.L("표시"),
            "얼굴" => Loc.L("얼굴"),
            "손·사람" => Loc.L("손·사람"),
            "하트·기호" => Loc.L("하트·기호"),
            "동물·음식" => Loc.L("동물·음식"),
            "사물" => Loc.L("사물"),
            _ => Id,
        };
    }

    /// <summary>
    /// Reads Categories, so it must run only after that field is set. First throws if either id is
    /// renamed.
    /// </summary>
    private static IReadOnlyList<string> BuildRandomFacePool()
    {
        var faces = Categories.First(c => c.Id == "얼굴").Emojis;
        // The first 30 entries of this list are exactly its animals, ending before the food. With
        // the 60 faces, the pool holds 90 emoji.
        var animals = Categories.First(c => c.Id == "동물·음식").Emojis.Take(30);
        return faces.Concat(animals).ToList();
    }

    /// <summary>
    /// List order is palette order. Some stamps carry U+FE0F, the variation selector requesting
    /// emoji presentation, so a stamp with it and without it are different strings.
    /// </summary>
    public static readonly IReadOnlyList<Category> Categories = new List<Category>
    {
        new("표시", "✅", new[]
        {
            "✅", "❌", "⭕\uFE0F", "❗\uFE0F", "❓", "‼\uFE0F", "⁉\uFE0F", "⚠\uFE0F", "🚫", "⛔\uFE0F", "💯", "🆗", "🆕",
            "🔥", "💥", "✨", "⭐\uFE0F", "🌟", "💡", "📌", "📍", "🔔", "🔒", "🔓", "🔍",
            "🎯", "🚩", "🏁", "➕", "➖", "✔\uFE0F", "✖\uFE0F", "➡\uFE0F", "⬅\uFE0F", "⬆\uFE0F", "⬇\uFE0F", "↗\uFE0F", "↘\uFE0F",
            "🔄", "💬", "💭", "🗯", "🔴", "🟠", "🟡", "🟢", "🔵", "🟣",
        }),
        new("얼굴", "😀", new[]
        {
            "😀", "😃", "😄", "😁", "😆", "😅", "😂", "🤣", "😊", "😇", "🙂", "😉",
            "😍", "🥰", "😘", "😋", "😎", "🤓", "🧐", "🤔", "🤨", "😐", "😑", "😶",
            "🙄", "😏", "😣", "😥", "😮", "🤐", "😴", "😪", "😭", "😢", "😤", "😡",
            "🤬", "🤯", "😳", "🥵", "🥶", "😱", "😨", "😰", "🤗", "🤫", "🤭", "🥳",
            "🤪", "😜", "🤑", "🤡", "👻", "💀", "👽", "🤖", "💩", "🙈", "🙉", "🙊",
        }),
        new("손·사람", "👍", new[]
        {
            "👍", "👎", "👌", "✌\uFE0F", "🤞", "🤟", "🤘", "🤙", "👈", "👉", "👆", "👇",
            "☝\uFE0F", "✋", "🖐", "👋", "🤚", "👏", "🙌", "🤝", "🙏", "💪", "🫶", "🫡",
            "🫠", "🧑", "👨", "👩", "👶", "🧓", "👮", "🕵\uFE0F", "💁", "🙋", "🙆", "🙅",
            "🤷", "🤦", "🙇", "🏃",
        }),
        new("하트·기호", "❤\uFE0F", new[]
        {
            "❤\uFE0F", "🧡", "💛", "💚", "💙", "💜", "🖤", "🤍", "🤎", "💔", "❣\uFE0F", "💕",
            "💞", "💓", "💗", "💖", "💘", "💝", "💟", "☮\uFE0F", "✝\uFE0F", "☯\uFE0F", "♻\uFE0F", "⚡\uFE0F", "☀\uFE0F",
            "🌙", "⭐\uFE0F", "☁\uFE0F", "❄\uFE0F", "🌈", "💧", "🔥",
        }),
        new("동물·음식", "🐾", new[]
        {
            "🐶", "🐱", "🐭", "🐹", "🐰", "🦊", "🐻", "🐼", "🐨", "🐯", "🦁", "🐮",
            "🐷", "🐸", "🐵", "🐔", "🐧", "🐦", "🦆", "🦉", "🐺", "🐴", "🦄", "🐝",
            "🦋", "🐢", "🐙", "🐬", "🐳", "🦈", "🍎", "🍊", "🍋", "🍌", "🍉", "🍇",
            "🍓", "🍒", "🍑", "🥑", "🍅", "🥕", "🌽", "🍔", "🍕", "🍟", "🌭", "🍣",
            "🍜", "🍩", "🍪", "🎂", "☕\uFE0F", "🍺", "🍷", "🥤",
        }),
        new("사물", "🎁", new[]
        {
            "🎉", "🎊", "🎁", "🎈", "🏆", "🥇", "🥈", "🥉", "🎮", "🎧", "🎤", "🎸",
            "📷", "📱", "💻", "⌨\uFE0F", "🖥", "🖱", "💾", "📁", "📄", "📝", "✏\uFE0F", "🖊",
            "📎", "✂\uFE0F", "🔑", "🔧", "🔨", "⚙\uFE0F", "🧲", "💰", "💳", "📦", "📈", "📉",
            "📊", "🚀", "✈\uFE0F", "🚗", "🏠", "🎓", "👑", "🕶", "🎩", "🧢", "👓", "🎀",
        }),
    };

    /// <summary>
    /// Must stay declared below Categories. Moved above, it would run BuildRandomFacePool while
    /// Categories is still null.
    /// </summary>
    public static readonly IReadOnlyList<string> RandomFacePool = BuildRandomFacePool();
}
