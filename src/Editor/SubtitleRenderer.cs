using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenBlackbox.Settings.Editor;

/// <summary>
/// Renders a subtitle to the PNG the engine overlays.
/// </summary>
public static class SubtitleRenderer
{
	public static FrameworkElement Build(Subtitle s, double frameWidth)
	{
		var block = new TextBlock
		{
			Text = s.Text,
			FontFamily = new FontFamily(s.Font),
			FontSize = s.Size,
			FontWeight = s.Bold ? FontWeights.Bold : FontWeights.Normal,
			Foreground = Brush(s.Color, s.ColorOpacity),
			TextAlignment = s.Align switch
			{
				TextAlign.Left => TextAlignment.Left,
				TextAlign.Right => TextAlignment.Right,
				_ => TextAlignment.Center,
			},
			TextWrapping = TextWrapping.Wrap,
		};
		// Bubble padding and corner roundness scale with the font.
		var padding = new Thickness(s.Size * 0.35, s.Size * 0.12, s.Size * 0.35, s.Size * 0.16);
		// Wraps at 94% of the frame width, less the padding.
		block.MaxWidth = Math.Max(frameWidth * 0.94 - padding.Left - padding.Right, s.Size);
		TextOptions.SetTextFormattingMode(block, TextFormattingMode.Ideal);
		return new Border
		{
			Child = block,
			Padding = padding,
			CornerRadius = new CornerRadius(s.Size * 0.18),
			Background = s.BackgroundOpacity > 0 ? Brush(s.Background, s.BackgroundOpacity) : null,
		};
	}

	/// <summary>
	/// Top-left of the rendered box in frame pixels; x is anchored by the chosen
	/// alignment's edge, and the whole box stays inside the frame.
	/// </summary>
	public static Point TopLeft(Subtitle s, Size box, double frameWidth, double frameHeight)
	{
		// X and Y are fractions of the frame, so 0.5 on a 1920-wide frame anchors at 960.
		var ax = s.X * frameWidth;
		var left = s.Align switch
		{
			TextAlign.Left => ax,
			TextAlign.Right => ax - box.Width,
			_ => ax - box.Width / 2,
		};
		var top = s.Y * frameHeight - box.Height / 2;
		// An oversized box is centred, since Math.Clamp throws when frameWidth - box.Width is
		// below 0.
		left = box.Width >= frameWidth
			? (frameWidth - box.Width) / 2
			: Math.Clamp(left, 0, frameWidth - box.Width);
		top = box.Height >= frameHeight ? (frameHeight - box.Height) / 2 : Math.Clamp(top, 0, frameHeight - box.Height);
		return new Point(Math.Round(left), Math.Round(top));
	}

	public static (BitmapSource Image, Point At) Render(Subtitle s, double frameWidth, double frameHeight)
	{
		var element = Build(s, frameWidth);
		element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		var desired = element.DesiredSize;
		element.Arrange(new Rect(desired));
		element.UpdateLayout();
		// At 96 DPI one layout unit is one pixel, so the bitmap matches DesiredSize.
		var dpi = 96.0;
		// At least 1×1, because RenderTargetBitmap rejects a zero size.
		var bitmap = new RenderTargetBitmap(
			Math.Max(1, (int)Math.Ceiling(desired.Width)),
			Math.Max(1, (int)Math.Ceiling(desired.Height)),
			dpi, dpi, PixelFormats.Pbgra32);
		bitmap.Render(element);
		bitmap.Freeze();
		return (bitmap, TopLeft(s, desired, frameWidth, frameHeight));
	}

	static SolidColorBrush Brush(Color c, double opacity)
	{
		// Opacity 0–1 maps to alpha 0–255; 0.5 gives 128.
		var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(opacity * 255), c.R, c.G, c.B));
		b.Freeze();
		return b;
	}
}
