/*
 * Builds a small themed pill docked at the bottom centre of its container: an icon, a message, one
 * primary action button and a round close button in a horizontal row. Two factory methods choose
 * the icon, message and action title, then hand both callbacks to the shared private constructor.
 * Found takes a count that is already computed, while Copied counts the characters of the given
 * text itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BrideZo.App.Design;
using BrideZo.Core;

namespace BrideZo.App.Editor;

/// OCR 성공 결과를 캔버스 하단에 얇은 필 배너로 알립니다.
internal sealed class TextBanner : Border
{
    /// <summary>
    /// Only the two factories call this. Closing just invokes onClose, and nothing in this class
    /// removes the banner from its parent.
    /// </summary>
    private TextBanner(string icon, string message, string actionTitle,
        Action onAction, Action onClose)
    {
        // A corner radius this large rounds the short ends into a pill shape.
        CornerRadius = new CornerRadius(22);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(14, 8, 8, 8);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 0, 18);
        Ui.WithResource(this, BackgroundProperty, "Zc.Brush.ButtonFill");
        Ui.WithResource(this, BorderBrushProperty, "Zc.Brush.Line");
        Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            Opacity = 0.18,
            BlurRadius = 10,
            ShadowDepth = 3,
            Direction = 270,
        };

        var iconView = new DesignIcon { Name = icon, Size = 18, VerticalAlignment = VerticalAlignment.Center };
        // SetResourceReference keeps the icon colour in step if the theme resource is replaced
        // later.
        iconView.SetResourceReference(DesignIcon.ForegroundProperty, "Zc.Brush.Indigo");
        var label = Ui.Text(message, 13, FontWeights.Medium, "Zc.Brush.Ink");
        label.VerticalAlignment = VerticalAlignment.Center;
        var action = Ui.ActionButton(actionTitle, onAction, "Zc.Style.PrimaryButton");
        action.HorizontalAlignment = HorizontalAlignment.Left;
        // A non-focusable button does not take keyboard focus when clicked, so focus stays where
        // it was.
        action.Focusable = false;
        Child = Ui.HStack(10, iconView, label, action, new CloseButton(onClose));
    }

    public static TextBanner Found(int characterCount, Action onCopy, Action onClose) =>
        new("scan-text", Loc.L("글자 %lld자를 찾았습니다", characterCount),
            Loc.L("텍스트 복사"), onCopy, onClose);

    /// <summary>
    /// Copied counts with RecognizedText.CountCharacters rather than text.Length, so it uses the
    /// same counting rule as that class.
    /// </summary>
    public static TextBanner Copied(string text, Action onEdit, Action onClose) =>
        new("check", Loc.L("텍스트 %lld자 복사됨",
                RecognizedText.CountCharacters(text)),
            Loc.L("편집"), onEdit, onClose);

    private sealed class CloseButton : ClickableBorder
    {
        public CloseButton(Action onClose)
        {
            Width = 24;
            Height = 24;
            CornerRadius = new CornerRadius(12);
            Cursor = Cursors.Hand;
            ToolTip = Loc.L("닫기");
            var icon = new DesignIcon
            {
                Name = "xmark",
                Size = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.SetResourceReference(DesignIcon.ForegroundProperty, "Zc.Brush.SecondaryInk");
            Child = icon;
            // Refresh runs once here so the initial background is set before any hover.
            Click += onClose;
            Refresh();
        }

        /// <summary>
        /// While hovered the track brush shows; otherwise the background is transparent and the
        /// pill's own fill shows through.
        /// </summary>
        protected override void Refresh()
        {
            if (Hovering)
            {
                Ui.WithResource(this, BackgroundProperty, "Zc.Brush.Track");
                return;
            }

            Background = Brushes.Transparent;
        }
    }
}
