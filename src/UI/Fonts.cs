using System.Collections.Generic;
using System.Drawing;

namespace CaldeVio.UI
{
    /// <summary>
    /// Painted fonts, sized in logical pixels (GraphicsUnit.Pixel) so a 12.5 painted text matches
    /// a TextBox built with 12.5 * Scale pixels. Each size is created once and kept, since every
    /// paint asks for it again.
    /// </summary>
    internal static class Fonts
    {
        // A family name rather than a FontFamily, so Mono falls back to its own sans font.
        public const string Sans = "Segoe UI";
        private const string Mono = "Consolas";

        private static readonly Dictionary<float, Font> regular = new Dictionary<float, Font>();
        private static readonly Dictionary<float, Font> bold = new Dictionary<float, Font>();
        private static readonly Dictionary<float, Font> mono = new Dictionary<float, Font>();

        public static Font SansRegular(float size) { return Get(regular, Sans, size, FontStyle.Regular); }
        public static Font SansBold(float size) { return Get(bold, Sans, size, FontStyle.Bold); }
        public static Font MonoRegular(float size) { return Get(mono, Mono, size, FontStyle.Regular); }

        private static Font Get(Dictionary<float, Font> cache, string family, float size, FontStyle style)
        {
            Font f;
            if (!cache.TryGetValue(size, out f))
            {
                f = new Font(family, size, style, GraphicsUnit.Pixel);
                cache[size] = f;
            }
            return f;
        }
    }
}
