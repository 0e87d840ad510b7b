/*
 * Defines three alignment options, Left, Center and Right, as an enum.
 */
namespace ScreenBlackbox.Settings.Editor;

public enum TextAlign
{
    Left,
    Center,
    Right,
}
