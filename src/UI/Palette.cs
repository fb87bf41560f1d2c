/*
 * Holds the application's fixed colour scheme as read-only static colours built from six-digit hex
 * strings, plus a helper for translucent variants. The UI code reads these directly for the
 * window, title bar, buttons, chips, inputs, toasts and rarity tiers.
 */
using System;
using System.Drawing;

namespace CaldeVio.UI
{
    internal static class Palette
    {
        /// <summary>
        /// Parses exactly six hex digits as RRGGBB into an opaque colour, with no leading #; a
        /// shorter string throws from Substring and a non-hex character from Convert.
        /// </summary>
        public static Color Hex(string s) { return Color.FromArgb(Convert.ToInt32(s.Substring(0, 2), 16), Convert.ToInt32(s.Substring(2, 2), 16), Convert.ToInt32(s.Substring(4, 2), 16)); }
        /// <summary>
        /// Returns the same RGB with alpha clamped to 0–255, so callers may pass out-of-range
        /// values: 300 becomes 255 and -5 becomes 0.
        /// </summary>
        public static Color WithAlpha(Color c, int alpha) { return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c); }

        /// <summary>
        /// Also used by OnPaint to clear each frame before drawing.
        /// </summary>
        public static readonly Color WinBg = Hex("16171A");
        public static readonly Color WinBorder = Hex("2B2F36");
        public static readonly Color TitleBg = Hex("15161A");
        public static readonly Color Div = Hex("24272C");
        public static readonly Color HeaderBg = Hex("1A1C20");
        public static readonly Color CardBg = Hex("1C1E22");
        public static readonly Color CardHover = Hex("22252A");
        public static readonly Color Amber = Hex("D08A2C");
        public static readonly Color AmberHi = Hex("E9A447");
        public static readonly Color AmberLabel = Hex("F2D7A8");
        /// <summary>
        /// The accent for primary buttons, the subtitle chip and the focused input border.
        /// AccentInk is the text drawn on it.
        /// </summary>
        public static readonly Color Accent = Hex("FF7AC4");
        public static readonly Color AccentHi = Hex("FF9AD3");
        public static readonly Color AccentInk = Hex("2A0B1D");
        public static readonly Color Text = Hex("E8E9EC");
        public static readonly Color TextStrong = Hex("F2F4F0");
        public static readonly Color Sub = Hex("8B9099");
        public static readonly Color Muted = Hex("7C828B");
        public static readonly Color Faint = Hex("5F646C");
        public static readonly Color Label = Hex("6B7078");
        public static readonly Color Success = Hex("4EC27F");
        public static readonly Color Err = Hex("E0574A");
        public static readonly Color ChipBg = Hex("22252A");
        public static readonly Color ChipBorder = Hex("30343B");
        public static readonly Color ChipText = Hex("9AA0A8");
        public static readonly Color InputBg = Hex("15161A");
        public static readonly Color TrackOff = Hex("2B2F36");
        public static readonly Color TrackOffBorder = Hex("35393F");
        public static readonly Color KnobOff = Hex("8B9099");
        public static readonly Color CloseHover = Hex("B3382C");
        public static readonly Color Toast = Hex("24272C");
        public static readonly Color ToastBorder = Hex("3A3F47");
        public static readonly Color ToastText = Hex("CFD3D9");
        /// <summary>
        /// One colour per rarity tier from common to legend; common, uncommon and legend share the
        /// values of Sub, Success and AmberHi.
        /// </summary>
        public static readonly Color RarCommon = Hex("8B9099");
        public static readonly Color RarUncommon = Hex("4EC27F");
        public static readonly Color RarRare = Hex("4FA3E8");
        public static readonly Color RarEpic = Hex("A97BF2");
        public static readonly Color RarLegend = Hex("E9A447");
    }
}
