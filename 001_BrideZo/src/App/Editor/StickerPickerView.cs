/*
 * The sticker picker: recently used stickers, the user's own image stickers and the emoji palette
 * by category. A pick is recorded in the recents before it is handed on. Image stickers are added
 * from files and removed from their context menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrideZo.App.Design;
using BrideZo.Core;

namespace BrideZo.App.Editor;

/// <summary>WPF images of stickers, drawn by Core's StickerRenderer.</summary>
public static class StickerThumbs
{
    public static ImageSource Emoji(string emoji) => Of(StickerSource.Emoji(emoji), 64);

    public static ImageSource Of(StickerSource source, int pixelSize)
    {
        using var bitmap = StickerRenderer.RenderThumbnail(source, pixelSize);
        return Ui.ToWpf(bitmap);
    }
}

public sealed class StickerPickerView : UserControl
{
    private const double Cell = 36;
    private readonly StickerLibrary _library;
    private readonly Action<StickerSource> _onPick;
    private readonly StackPanel _sections = new();

    public StickerPickerView(StickerLibrary library, Action<StickerSource> onPick)
    {
        _library = library;
        _onPick = onPick;
        Width = 8 * Cell + 24;
        Content = new ScrollViewer
        {
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(12),
            Content = _sections,
        };
        Build();
    }

    private void Build()
    {
        _sections.Children.Clear();
        var recents = StickerRecents.Shared.Recents(_library);
        if (recents.Count > 0)
            AddSection(Loc.L("최근"), recents.Select(r => Tile(r.Source, null)));

        var mine = _library.Items.Select(item => Tile(StickerSource.Image(item.Sticker), item)).ToList();
        var add = Ui.ActionButton(Loc.L("이미지 추가…"), AddImages);
        add.Margin = new Thickness(0, 0, 0, 6);
        AddSection(Loc.L("내 이미지"), mine, add);

        foreach (var category in EmojiCatalog.Categories)
            AddSection(category.Title, category.Emojis.Select(e => Tile(StickerSource.Emoji(e), null)));
    }

    private void AddSection(string title, IEnumerable<UIElement> tiles, UIElement? first = null)
    {
        var grid = new WrapPanel();
        foreach (var tile in tiles) grid.Children.Add(tile);
        var header = Ui.Text(title, 12, FontWeights.SemiBold, brushKey: "Zc.Brush.SecondaryInk");
        header.Margin = new Thickness(0, _sections.Children.Count == 0 ? 0 : 10, 0, 4);
        _sections.Children.Add(header);
        if (first is not null) _sections.Children.Add(first);
        _sections.Children.Add(grid);
    }

    private UIElement Tile(StickerSource source, StickerLibrary.Item? item)
    {
        var tile = new Button
        {
            Width = Cell, Height = Cell,
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Content = new Image { Source = StickerThumbs.Of(source, 56) },
            ToolTip = source.AsEmoji ?? source.AsImage?.Name,
        };
        tile.Click += (_, _) =>
        {
            StickerRecents.Shared.Record(source, _library);
            _onPick(source);
        };
        if (item is not null)
        {
            var remove = new MenuItem { Header = Loc.L("삭제") };
            remove.Click += (_, _) => { _library.Remove(item); Build(); };
            tile.ContextMenu = new ContextMenu { Items = { remove } };
        }
        return tile;
    }

    private void AddImages()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;
        _library.ImportFiles(dialog.FileNames);
        Build();
    }
}
