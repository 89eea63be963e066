using Microsoft.UI;
using Windows.UI;

namespace TidyTank;

/// <summary>The window's colours, each for the light or the dark theme.</summary>
internal static class TidePalette
{
    static Color Rgb(uint rgb) => ColorHelper.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public static Color Window(bool dark) => Rgb(dark ? 0x1B1D21u : 0xF5F3EFu);
    public static Color Surface(bool dark) => Rgb(dark ? 0x25282Du : 0xFFFFFFu);
    public static Color Keycap(bool dark) => Rgb(dark ? 0x33373Eu : 0xE8E4DDu);
    public static Color Line(bool dark) => Rgb(dark ? 0x3A3F47u : 0xDDD8CFu);
    public static Color Ink(bool dark) => Rgb(dark ? 0xF1EFEAu : 0x1F2328u);
    public static Color Ink2(bool dark) => Rgb(dark ? 0xA9ADB4u : 0x5E646Cu);
    /// <summary>The accent of the Clean button and the selection outline.</summary>
    public static Color Accent(bool dark) => Rgb(dark ? 0xF08A45u : 0xE8762Bu);
    /// <summary>The water the tank holds: what stays in use, and the free space.</summary>
    public static Color Used(bool dark) => Rgb(dark ? 0x2F5D7Cu : 0x9CC3DDu);
    public static Color Fresh(bool dark) => Rgb(dark ? 0x1E3346u : 0xE3F0F8u);

    /// <summary>A map tile or badge by its safety tier.</summary>
    public static Color Tier(SafetyTier tier, bool dark) => tier switch
    {
        SafetyTier.Safe => Rgb(dark ? 0x3E8E6Bu : 0x8FD1B0u),
        SafetyTier.Ask => Rgb(dark ? 0xB98A2Eu : 0xF2CF7Eu),
        SafetyTier.Blocked => Rgb(dark ? 0x8E4A4Au : 0xE3A3A3u),
        _ => Rgb(dark ? 0x4A5563u : 0xC9D1DBu),
    };
}
