/*
 * The copied-text popover. Supporters edit the last copied text, or any entry of their text
 * history, and copy it again, replacing that entry; entries can be removed one by one or all at
 * once. Others see what the history offers, with the ways to support or to verify support.
 */
using System.Windows;
using System.Windows.Controls;
using BrideZo.Core;

namespace BrideZo.App.Editor;

public sealed class TextHistoryView : UserControl
{
    private readonly TextHistory? _history;
    private readonly Action<string, Guid?> _onCopyEditedText;
    private readonly TextBox _editor;
    private readonly StackPanel _entries = new();
    private Guid? _editing;

    public TextHistoryView(TextHistory? history, string? copiedText, Action<string, Guid?> onCopyEditedText,
        Action onDonate, Action onVerify)
    {
        _history = history;
        _onCopyEditedText = onCopyEditedText;
        Width = 340;
        _editor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
            MaxHeight = 180,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _editor.SetResourceReference(StyleProperty, "Zc.Style.TextBox");

        if (history is null)
        {
            Content = new Border
            {
                Padding = new Thickness(16),
                Child = Ui.VStack(10,
                    Ui.Text(Loc.L("복사한 텍스트 기록"), 14, FontWeights.Bold),
                    Ui.Hint(Loc.L("복사한 텍스트를 고쳐서 다시 복사하고 기록으로 남기는 기능은 후원자 전용입니다.")),
                    Ui.ActionButton(Loc.L("☕ 커피 한 잔 후원하기"), onDonate, "Zc.Style.PrimaryButton"),
                    Ui.ActionButton(Loc.L("후원 확인"), onVerify)),
            };
            return;
        }

        _editor.Text = copiedText ?? "";
        _editing = history.Entries.FirstOrDefault(e => e.Text == copiedText)?.Id;
        var copy = Ui.ActionButton(Loc.L("복사"), () => { _onCopyEditedText(_editor.Text, _editing); Refresh(); },
            "Zc.Style.PrimaryButton");
        var clear = Ui.ActionButton(Loc.L("모두 지우기"), () => { history.Clear(); _editing = null; Refresh(); });
        Content = new Border
        {
            Padding = new Thickness(16),
            Child = Ui.VStack(10,
                Ui.Text(Loc.L("복사한 텍스트 기록"), 14, FontWeights.Bold),
                _editor,
                copy,
                Ui.Hairline(),
                new ScrollViewer { MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _entries },
                clear),
        };
        Refresh();
    }

    private void Refresh()
    {
        _entries.Children.Clear();
        foreach (var entry in _history!.Entries)
        {
            var text = Ui.Text(entry.Text.ReplaceLineEndings(" "), 12);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            var open = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 3, 6, 3) };
            open.SetResourceReference(StyleProperty, "Zc.Style.Button");
            open.Click += (_, _) => { _editor.Text = entry.Text; _editing = entry.Id; };
            var remove = Ui.ActionButton("✕", () => { _history.Remove(entry.Id); if (_editing == entry.Id) _editing = null; Refresh(); });
            remove.Margin = new Thickness(6, 0, 0, 4);
            open.Margin = new Thickness(0, 0, 0, 4);
            _entries.Children.Add(Ui.Row(open, remove));
        }
        if (_history.Entries.Count == 0) _entries.Children.Add(Ui.Hint(Loc.L("기록이 없습니다.")));
    }
}
