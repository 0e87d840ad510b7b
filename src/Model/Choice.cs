/*
 * Pairs a stored identifier with the display name shown in a list.
 */
namespace ScreenBlackbox.Settings.Model;

public sealed record Choice(string Id, string Name);
