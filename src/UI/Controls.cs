/*
 * Provides a borderless WinForms window base that paints everything itself in DPI-scaled logical
 * units and turns mouse input into clicks on named rectangles. Each paint clears Zones, lets the
 * subclass Render draw and register hit rectangles through Hit, then adds the scrollbar, any toast
 * and a border. The mouse handlers later resolve the pointer against those same zones, so hit
 * testing follows the last painted frame. A single timer eases ScrollY toward a target, turns the
 * spinner and expires toasts, invalidating only when something changed. Native window dragging and
 * edge resizing are restored through Win32 messages.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CaldeVio.Core;

namespace CaldeVio.UI
{
    /// <summary>
    /// One clickable rectangle recorded during painting, in window-logical coordinates already
    /// adjusted for scrolling; Id is what the mouse handlers match on, and Tip is stored alongside
    /// it.
    /// </summary>
    internal class Zone
    {
        public RectangleF Bounds;
        public string Id;
        public string Tip;
    }

    // Plataforma: ventana sin bordes con barra propia + área de contenido escalable y con scroll suave.
    internal abstract class NorrivoWindow : Form
    {
        /// <summary>
        /// ReleaseCapture and SendMessage together let a press on the custom title bar start the
        /// system's own window move; see OnMouseDown.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        /// <summary>
        /// Hit-test codes returned from WndProc so that the edges of the borderless window behave
        /// like native resize borders.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x02, WM_NCHITTEST = 0x84, WM_GETMINMAXINFO = 0x24;
        private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        /// <summary>
        /// Height of the custom title bar in logical units; presses above it that hit no zone drag
        /// the window, and double-clicks there toggle maximize.
        /// </summary>
        public const float TitleH = 42f;

        protected float Scale = 1f;                  // escala DPI
        /// <summary>
        /// Converts logical units to device pixels, rounding to nearest: at 144 DPI Scale is 1.5,
        /// so the 42-unit title bar becomes 63 pixels.
        /// </summary>
        protected int ToPixels(float logical) { return (int)Math.Round(logical * Scale); }
        /// <summary>
        /// Client size in logical units, the coordinate space Render and all zones use.
        /// </summary>
        protected float LogicalWidth { get { return ClientSize.Width / Scale; } }   // tamaño lógico disponible
        protected float LogicalHeight { get { return ClientSize.Height / Scale; } }

        /// <summary>
        /// Last pointer position in logical units; OnMouseLeave sets it to (-1,-1) so pointer-based
        /// hover effects switch off.
        /// </summary>
        protected PointF Mouse;
        protected readonly System.Collections.Generic.List<Zone> Zones = new System.Collections.Generic.List<Zone>();
        /// <summary>
        /// Id of the zone under the pointer, or empty; painting code compares against it through
        /// IsHover.
        /// </summary>
        protected string Hover = "";
        protected RectangleF Viewport;           // área visible del contenido (coords lógicas)
        /// <summary>
        /// ScrollY is the offset currently drawn and scrollTarget the one it eases toward; ContentH
        /// is the content height reported by the last EndScroll and bounds both.
        /// </summary>
        protected float ScrollY;
        protected float ContentH;
        private float scrollTarget;
        /// <summary>
        /// True only between BeginScroll and EndScroll, so Hit knows to shift and clip rectangles.
        /// </summary>
        private bool inScroll;
        /// <summary>
        /// While the thumb is dragged, dragOffset holds the distance from the pointer to the thumb
        /// top so the thumb does not jump under the cursor.
        /// </summary>
        private bool draggingThumb;
        private float dragOffset;
        protected bool Resizable = true;
        protected string Subtitle = "CONQUISTAS";
        private readonly Timer anim = new Timer { Interval = 10 };   // ~100 fps para scroll y giros
        /// <summary>
        /// Monotonic clock used to measure real intervals between timer ticks for the easing.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double lastFrame;
        protected float Spin;                    // grados de la rueda de carga
        protected int Tick0 = Environment.TickCount;
        private string toast = "";
        private Color toastColor = Palette.Success;
        /// <summary>
        /// TickCount value at which the timer clears the current toast.
        /// </summary>
        private int toastUntil;

        protected NorrivoWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Palette.WinBg;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            KeyPreview = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // A failed icon extraction is ignored so the window still opens without an icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // DPI factor from a throwaway Graphics: 96 DPI gives 1, 144 DPI gives 1.5.
            using (var g = CreateGraphics()) { Scale = g.DpiX / 96f; }
            try { int round = 2; DwmSetWindowAttribute(Handle, 33, ref round, 4); } catch { }   // DWMWA_WINDOW_CORNER_PREFERENCE: DWMWCP_ROUND
            anim.Tick += (s, e) => OnAnimate();
            anim.Start();
            // Removed again in Dispose, so the static event no longer holds a reference to this
            // form afterwards.
            ImageCache.Loaded += OnImageLoaded;
        }

        // Las imágenes remotas redibujan la ventana aunque no haya animación en curso.
        private void OnImageLoaded() { if (!IsDisposed) Invalidate(); }

        // Solo con NORRIVO_PERF=1: vuelca un resumen del coste de pintado al cerrar.
        private static readonly System.Collections.Generic.List<double> PerfLog =
            Environment.GetEnvironmentVariable("NORRIVO_PERF") == "1" ? new System.Collections.Generic.List<double>() : null;

        /// <summary>
        /// When profiling is on, sorts a copy of the recorded paint times and writes frame count,
        /// median, 95th percentile and maximum to perf.txt. With 20 samples the median is
        /// sorted[10] and both p95 (20 × 0.95 = 19) and max are sorted[19]; the p95 index stays
        /// below the count for any non-empty list.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (PerfLog == null || PerfLog.Count == 0) return;
            var sorted = new System.Collections.Generic.List<double>(PerfLog);
            sorted.Sort();
            System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.AppData, "perf.txt"),
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "frames={0} median={1:0.0}ms p95={2:0.0}ms max={3:0.0}ms",
                    sorted.Count, sorted[sorted.Count / 2], sorted[(int)(sorted.Count * 0.95)], sorted[sorted.Count - 1]));
        }

        protected override void Dispose(bool disposing)
        {
            // Unhooked before disposal so image loads no longer reach this form; disposing the
            // timer also stops further OnAnimate calls.
            ImageCache.Loaded -= OnImageLoaded;
            anim.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the client area from a logical size, capping each side at 92% of the primary
        /// screen's working area: 1200 logical at scale 1.5 is 1800 px, capped to 1766 on a
        /// 1920-wide working area.
        /// </summary>
        protected void SetLogicalSize(float w, float h)
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Math.Min(ToPixels(w), (int)(wa.Width * 0.92)), Math.Min(ToPixels(h), (int)(wa.Height * 0.92)));
        }
        /// <summary>
        /// Minimum size from logical units, capped at the working area less 40 pixels so it cannot
        /// exceed the primary screen.
        /// </summary>
        protected void SetLogicalMin(float w, float h)
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            MinimumSize = new Size(Math.Min(ToPixels(w), wa.Width - 40), Math.Min(ToPixels(h), wa.Height - 40));
        }

        // ---- animación: tick único fusionado para scroll + spinner (evita repintados dobles por frame) ----
        protected virtual bool Animating { get { return false; } }

        /// <summary>
        /// Runs every timer tick: eases ScrollY toward scrollTarget, turns the spinner, keeps a
        /// toast repainting and clears it once expired, and invalidates only if one of these did
        /// work, so an idle window is not repainted.
        /// </summary>
        private void OnAnimate()
        {
            bool need = false;
            double now = clock.Elapsed.TotalMilliseconds;
            // dt real acotado: la animación no se acelera ni se acorta en monitores de 120/144 Hz
            double dt = Math.Min(64, now - lastFrame);
            lastFrame = now;
            if (Math.Abs(scrollTarget - ScrollY) > 0.5f)
            {
                // Exponential easing normalised to 60 fps, closing 24% of the gap per 16.67 ms. At
                // dt 16.67 k is 0.24; at 8.33 ms k is about 0.128, and two such steps give the
                // same 0.24 overall; the 64 ms cap limits a single step to about 65%.
                float k = (float)(1 - Math.Pow(0.76, dt / 16.67));   // misma velocidad percibida en cualquier FPS
                ScrollY += (scrollTarget - ScrollY) * k;
                need = true;
            }
            else if (ScrollY != scrollTarget)   // recoger los últimos píxeles que la interpolación dejaba cortos
            {
                ScrollY = scrollTarget;
                need = true;
            }
            // The spinner advances 9 degrees per tick while a subclass reports Animating.
            if (Animating) { Spin = (Spin + 9) % 360; need = true; }
            // A visible toast forces a repaint every tick; the repaint after expiry is what erases
            // it.
            if (toast.Length > 0) { need = true; if (Environment.TickCount > toastUntil) toast = ""; }
            if (need) Invalidate();
        }

        public void Say(string msg, Color c, int ms = 2800)
        {
            // Replaces any current toast; a null message becomes empty, which shows nothing.
            toast = msg ?? "";
            toastColor = c;
            toastUntil = Environment.TickCount + ms;
            Invalidate();
        }

        // ---- pintado ----
        protected override void OnPaint(PaintEventArgs e)
        {
            // Order matters: clear, then scale so all later drawing is in logical units, then
            // empty Zones before Render so only this frame's rectangles are hit-tested, and clamp
            // scroll against the ContentH of the previous frame.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.Clear(Palette.WinBg);
            g.ScaleTransform(Scale, Scale);
            Zones.Clear();
            ClampScroll();
            // El cronómetro solo se crea si hace falta: en ejecuciones normales no añadir coste de medición.
            var sw = PerfLog != null ? Stopwatch.StartNew() : null;
            Render(g);
            // Only Render is timed; the scrollbar, toast and border are excluded.
            if (sw != null) PerfLog.Add(sw.Elapsed.TotalMilliseconds);
            // Drawn after Render so the scrollbar and toast sit above the content.
            PaintScrollbar(g);
            if (toast.Length > 0) PaintToast(g);
            // The border is inset by one device pixel, expressed in logical units, so its right
            // and bottom edges stay inside the client area.
            using (var pen = new Pen(Palette.WinBorder)) g.DrawRectangle(pen, 0f, 0f, LogicalWidth - 1f / Scale, LogicalHeight - 1f / Scale);
        }

        /// <summary>
        /// Subclasses draw the whole client area here, calling Hit for each clickable rectangle
        /// and, for scrolling content, BeginScroll and EndScroll around it with Viewport already
        /// set.
        /// </summary>
        protected abstract void Render(Graphics g);

        // ---- helpers de la capa de scroll ----
        protected void BeginScroll(Graphics g)
        {
            // Clips to Viewport and shifts content up by ScrollY, so content is drawn in its own
            // coordinates; EndScroll must follow before anything fixed is drawn.
            inScroll = true;
            g.SetClip(Viewport);
            g.TranslateTransform(0, -ScrollY);
        }
        protected void EndScroll(Graphics g, float contentHeight)
        {
            // Undoes the shift and clip, then records the content height that ClampScroll and the
            // scrollbar use from the next frame on.
            g.TranslateTransform(0, ScrollY);
            g.ResetClip();
            inScroll = false;
            ContentH = contentHeight;
        }
        protected void ClampScroll()
        {
            // Keeps both offsets within 0 to ContentH minus the viewport height; content 1500 with
            // viewport 600 gives a maximum of 900, and content that fits gives 0, pinning scroll
            // to the top.
            float max = Math.Max(0, ContentH - Viewport.Height);
            if (scrollTarget > max) scrollTarget = max;
            if (scrollTarget < 0) scrollTarget = 0;
            if (ScrollY > max) ScrollY = max;
            if (ScrollY < 0) ScrollY = 0;
        }
        protected void ScrollTo(float y, bool smooth = true)
        {
            // When smooth, ScrollY is left for the timer to ease; otherwise it jumps, as during a
            // thumb drag.
            scrollTarget = y;
            if (!smooth) ScrollY = y;
            ClampScroll();
            Invalidate();
        }
        /// <summary>
        /// Adds to the target rather than the drawn offset, so quick wheel steps accumulate instead
        /// of restarting from a half-finished position.
        /// </summary>
        protected void ScrollBy(float dy) { ScrollTo(scrollTarget + dy); }

        protected void Hit(RectangleF r, string id, string tip = null)
        {
            // Inside a scroll section the rectangle is in content coordinates, so it is moved to
            // window coordinates and clipped to Viewport; a row at y 700 with ScrollY 500
            // registers at y 200, and rows scrolled fully out get no zone.
            if (inScroll)
            {
                r.Offset(0, -ScrollY);
                r.Intersect(Viewport);
                if (r.Width <= 0 || r.Height <= 0) return;
            }
            // Later zones sit above earlier ones because ZoneAt searches from the end.
            Zones.Add(new Zone { Bounds = r, Id = id, Tip = tip });
        }

        protected bool IsHover(string id) { return Hover == id; }

        // ¿pinta esta fila? (con scroll) — culling para listas largas
        protected bool InView(float top, float height) { return top + height >= ScrollY + Viewport.Y && top <= ScrollY + Viewport.Bottom; }

        // ---- barra de scroll ----
        private RectangleF ThumbRect(out bool show)
        {
            // Shown only when content exceeds the viewport by more than a unit, which also keeps
            // maxScroll below from being zero.
            show = ContentH > Viewport.Height + 1;
            if (!show) return RectangleF.Empty;
            float track = Viewport.Height - 8;
            // The thumb length is the visible fraction of a track inset 4 units at each end, at
            // least 36. Viewport 600, content 1500: track 592, length 236.8; at ScrollY 450 the
            // top is Viewport.Y + 4 + 355.2 × 0.5.
            float h = Math.Max(36, track * Viewport.Height / ContentH);
            float maxScroll = ContentH - Viewport.Height;
            float y = Viewport.Y + 4 + (track - h) * (ScrollY / maxScroll);
            return new RectangleF(Viewport.Right - 8, y, 5, h);
        }
        private void PaintScrollbar(Graphics g)
        {
            var r = ThumbRect(out bool show);
            if (!show) return;
            // Brightens while dragging or while the pointer is in the 14-unit strip at the
            // viewport's right edge, the same strip OnMouseDown accepts.
            bool hover = draggingThumb || (Mouse.X > Viewport.Right - 14 && Viewport.Contains(Mouse));
            Draw.Fill(g, r, 2.5f, Palette.WithAlpha(Palette.Sub, hover ? 200 : 90));
        }

        // ---- toast ----
        private void PaintToast(Graphics g)
        {
            var f = Fonts.SansRegular(12);
            // Width fits the text plus padding, capped at the window width less 40; longer text is
            // cut by TextClip.
            float w = Math.Min(LogicalWidth - 40, Draw.Width(g, toast, f) + 44);
            var r = new RectangleF((LogicalWidth - w) / 2, LogicalHeight - 58, w, 36);
            // An offset translucent rectangle drawn first acts as a drop shadow.
            using (var sh = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) g.FillRectangle(sh, r.X + 2, r.Y + 4, r.Width, r.Height);
            Draw.Card(g, r, 9, Palette.Toast, Palette.ToastBorder);
            using (var b = new SolidBrush(toastColor)) g.FillEllipse(b, r.X + 14, r.Y + 15, 7, 7);
            Draw.TextClip(g, toast, f, Palette.ToastText, r.X + 29, r.Y + 11, r.Width - 40);
        }

        // ---- barra de título propia ----
        protected void PaintTitleBar(Graphics g, string context = null)
        {
            // Draws the bar, logo, letter-spaced name, subtitle chip and optional context, then
            // the window buttons, registering their zones so OnMouseUp can act on them.
            float w = LogicalWidth;
            using (var bg = new SolidBrush(Palette.TitleBg)) g.FillRectangle(bg, 0, 0, w, TitleH);
            using (var ln = new Pen(Palette.Div)) g.DrawLine(ln, 0, TitleH - 0.5f, w, TitleH - 0.5f);
            Draw.Logo(g, 12, 10, 22);
            var tb = Fonts.SansBold(12.5f);
            float x = 44;
            // Letters are drawn one at a time with 2.5 units of extra spacing.
            foreach (char ch in "TROFIX") { Draw.Text(g, ch.ToString(), tb, Palette.TextStrong, x, 15); x += Draw.Width(g, ch.ToString(), tb) + 2.5f; }
            x += 8;
            Draw.Chip(g, Subtitle, x, 11, Palette.AccentInk, Palette.Accent, Palette.Accent, 20, 9.5f);
            if (!string.IsNullOrEmpty(context))
            {
                // The context text starts after the chip and is clipped to leave 140 units for the
                // window buttons.
                float cx = x + Draw.Width(g, Subtitle, Fonts.SansBold(9.5f)) + 28;
                Draw.TextClip(g, context, Fonts.SansRegular(11.5f), Palette.Muted, cx, 15, w - cx - 140);
            }
            // botones de ventana
            var close = new RectangleF(w - 8 - 28, 7, 28, 28);
            var max = new RectangleF(close.X - 30, 7, 28, 28);
            // Buttons are laid out right to left; without Resizable the maximize button is neither
            // drawn nor registered and minimize moves into its slot.
            var min = new RectangleF((Resizable ? max.X : close.X) - 30, 7, 28, 28);
            Hit(min, "win:min"); if (Resizable) Hit(max, "win:max"); Hit(close, "win:close");
            if (IsHover("win:min")) Draw.Fill(g, min, 6, Palette.Div);
            using (var pen = new Pen(IsHover("win:min") ? Palette.Text : Palette.Sub, 1.3f)) g.DrawLine(pen, min.X + 9, min.Y + 14.5f, min.X + 19, min.Y + 14.5f);
            if (Resizable)
            {
                if (IsHover("win:max")) Draw.Fill(g, max, 6, Palette.Div);
                using (var pen = new Pen(IsHover("win:max") ? Palette.Text : Palette.Sub, 1.3f))
                {
                    // Maximized shows a two-square restore glyph, otherwise a single square.
                    if (WindowState == FormWindowState.Maximized)
                    {
                        g.DrawRectangle(pen, max.X + 9, max.Y + 11, 8, 8);
                        g.DrawLine(pen, max.X + 11, max.Y + 9, max.X + 19, max.Y + 9);
                        g.DrawLine(pen, max.X + 19, max.Y + 9, max.X + 19, max.Y + 17);
                    }
                    else g.DrawRectangle(pen, max.X + 9, max.Y + 9, 10, 10);
                }
            }
            if (IsHover("win:close")) Draw.Fill(g, close, 6, Palette.CloseHover);
            Draw.Center(g, "✕", Fonts.SansRegular(13), IsHover("win:close") ? Color.White : Palette.Sub, close);
        }

        // ---- componentes reutilizables ----
        public enum Btn { Primary, Secondary, Ghost, Danger, Amber }

        /// <summary>
        /// Draws a button at least minW wide, otherwise the text width plus 30, and returns that
        /// width so callers can place the next one. Disabled buttons register no zone, so they
        /// neither hover nor click, and are drawn with reduced alpha.
        /// </summary>
        protected float Button(Graphics g, string id, string text, float x, float y, Btn kind, float h = 32, float minW = 0, bool enabled = true, string tip = null)
        {
            var f = Fonts.SansBold(12);
            float w = Math.Max(minW, Draw.Width(g, text, f) + 30);
            var r = new RectangleF(x, y, w, h);
            if (enabled) Hit(r, id, tip);
            bool hover = enabled && IsHover(id);
            Color fill, border, fg;
            switch (kind)
            {
                case Btn.Primary: fill = hover ? Palette.AccentHi : Palette.Accent; border = fill; fg = Palette.AccentInk; break;
                case Btn.Amber: fill = hover ? Palette.AmberHi : Palette.Amber; border = fill; fg = Palette.AccentInk; break;
                case Btn.Danger: fill = hover ? Palette.WithAlpha(Palette.Err, 60) : Palette.WithAlpha(Palette.Err, 26); border = Palette.WithAlpha(Palette.Err, 120); fg = Palette.Hex("F3B3AC"); break;
                case Btn.Ghost: fill = hover ? Palette.Div : Palette.WithAlpha(Palette.Div, 0); border = hover ? Palette.ChipBorder : Palette.WithAlpha(Palette.Div, 0); fg = hover ? Palette.Text : Palette.ChipText; break;
                default: fill = hover ? Palette.Div : Palette.ChipBg; border = hover ? Palette.ToastBorder : Palette.ChipBorder; fg = Palette.Text; break;
            }
            if (!enabled) { fill = Palette.WithAlpha(fill, 70); border = Palette.WithAlpha(border, 70); fg = Palette.WithAlpha(fg, 90); }
            Draw.Card(g, r, 8, fill, border);
            Draw.Center(g, text, f, fg, r);
            return w;
        }

        /// <summary>
        /// Same width rule as Button, for measuring before drawing.
        /// </summary>
        protected float ButtonWidth(Graphics g, string text, float minW = 0)
        {
            return Math.Max(minW, Draw.Width(g, text, Fonts.SansBold(12)) + 30);
        }

        /// <summary>
        /// Draws the options inside one framed card; each option registers zone group:id and the
        /// one equal to current is highlighted. Returns 4 plus each label width plus 24, and labels
        /// must have at least as many entries as ids.
        /// </summary>
        protected float Segmented(Graphics g, string group, string[] ids, string[] labels, string current, float x, float y, float h = 30)
        {
            var f = Fonts.SansBold(11.5f);
            float pad = 4, total = pad;
            float[] widths = new float[ids.Length];
            for (int i = 0; i < ids.Length; i++) { widths[i] = Draw.Width(g, labels[i], f) + 24; total += widths[i]; }
            Draw.Card(g, new RectangleF(x, y, total, h), 8, Palette.InputBg, Palette.ChipBorder);
            float cx = x + 2;
            for (int i = 0; i < ids.Length; i++)
            {
                var r = new RectangleF(cx, y + 2, widths[i], h - 4);
                string id = group + ":" + ids[i];
                Hit(r, id);
                bool sel = ids[i] == current;
                if (sel) Draw.Card(g, r, 6, Palette.Div, Palette.ToastBorder);
                else if (IsHover(id)) Draw.Fill(g, r, 6, Palette.WithAlpha(Palette.Div, 140));
                Draw.Center(g, labels[i], f, sel ? Palette.TextStrong : Palette.ChipText, r);
                cx += widths[i];
            }
            return total;
        }

        /// <summary>
        /// Creates a borderless native TextBox, adds it to Controls and leaves positioning to
        /// InputBox each frame; its font is sized in pixels times Scale because native controls are
        /// not drawn through the Graphics scale transform.
        /// </summary>
        protected TextBox MakeInput(int maxLength = 80)
        {
            var tb = new TextBox { BorderStyle = BorderStyle.None, BackColor = Palette.InputBg, ForeColor = Palette.Text,
                Font = new Font(Fonts.Sans, 12.5f * Scale, FontStyle.Regular, GraphicsUnit.Pixel), MaxLength = maxLength };
            // la rueda del ratón pasa por encima del TextBox: la llevamos al área con scroll
            tb.MouseWheel += (s, e) => ScrollBy(-e.Delta / 120f * 90f);
            // repintar el marco al ganar o perder el foco
            tb.GotFocus += (s, e) => Invalidate();
            tb.LostFocus += (s, e) => Invalidate();
            Controls.Add(tb);
            return tb;
        }

        // Hacer visible un control de entrada, darle el foco y repintar
        protected void FocusInput(Control c) { c.Visible = true; c.Focus(); Invalidate(); }

        /// <summary>
        /// Called from Render each frame: paints the field, places the TextBox over it in device
        /// pixels, and registers a zone whose id carries the TextBox hash code so OnMouseDown can
        /// find and focus it.
        /// </summary>
        protected void InputBox(Graphics g, TextBox tb, RectangleF r, string placeholder, bool searchIcon)
        {
            bool focus = tb.Focused;
            Draw.Card(g, r, 8, Palette.InputBg, focus ? Palette.WithAlpha(Palette.Accent, 160) : Palette.ChipBorder);
            float pad = 10;
            if (searchIcon) { Draw.Search(g, r.X + 11, r.Y + r.Height / 2 - 6, 13, focus ? Palette.Accent : Palette.Muted); pad = 32; }
            // el TextBox solo se muestra con foco o texto; si no, se pinta el placeholder
            int th = tb.PreferredHeight;
            var bounds = new Rectangle(ToPixels(r.X + pad), ToPixels(r.Y + r.Height / 2) - th / 2, ToPixels(r.Width - pad - 10), th);
            // Assigned only when different, so a steady frame leaves the native control untouched.
            if (tb.Bounds != bounds) tb.Bounds = bounds;
            // An empty unfocused field hides the TextBox and shows the placeholder instead.
            bool needsHandle = focus || tb.Text.Length > 0;
            if (tb.Visible != needsHandle) tb.Visible = needsHandle;
            if (!needsHandle) Draw.Text(g, placeholder, Fonts.SansRegular(12.5f), Palette.Faint, r.X + pad, r.Y + r.Height / 2 - 7.5f);
            Hit(r, "focus:" + tb.GetHashCode());
        }

        // ---- ratón ----
        protected virtual void OnZoneClick(string id, MouseButtons button) { }
        /// <summary>
        /// Double-clicks on any zone, and releases over no zone, are passed on to subclasses
        /// through these hooks.
        /// </summary>
        protected virtual void OnZoneDoubleClick(string id) { }
        protected virtual void OnBackgroundClick() { }

        private Zone ZoneAt(PointF p)
        {
            // Searches newest first, so the last registered zone wins where rectangles overlap;
            // returns null over background.
            for (int i = Zones.Count - 1; i >= 0; i--) if (Zones[i].Bounds.Contains(p)) return Zones[i];
            return null;
        }

        /// <summary>
        /// Converts device pixels to logical units, the inverse of ToPixels without rounding.
        /// </summary>
        private PointF ToLogical(Point p) { return new PointF(p.X / Scale, p.Y / Scale); }

        /// <summary>
        /// During a thumb drag, maps the pointer to a scroll position and skips hover; otherwise
        /// updates hover and cursor, repainting only when the hovered zone changes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Mouse = ToLogical(e.Location);
            if (draggingThumb)
            {
                float track = Viewport.Height - 8;
                float h = Math.Max(36, track * Viewport.Height / ContentH);
                // Fraction of the free track the thumb top has moved through, using the same track
                // and length as ThumbRect; ClampScroll handles overshoot past 0 or 1, and Max(1,
                // ...) avoids dividing by zero when the thumb fills the track.
                float t = (Mouse.Y - dragOffset - Viewport.Y - 4) / Math.Max(1, track - h);
                ScrollTo(t * (ContentH - Viewport.Height), false);
                return;
            }
            var z = ZoneAt(Mouse);
            string id = (z != null ? z.Id : null) ?? "";
            // Hand cursor over clickable zones, but not over input fields.
            Cursor = (z != null && !id.StartsWith("focus:")) ? Cursors.Hand : Cursors.Default;
            if (id != Hover) { Hover = id; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Moved off-window so the scrollbar hover turns off.
            Mouse = new PointF(-1, -1);
            if (Hover != "") { Hover = ""; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Handles in order: starting a thumb drag, dragging the window from an empty title
            // bar, focusing an input; any other press clears focus from text boxes.
            base.OnMouseDown(e);
            var p = ToLogical(e.Location);
            // barra de scroll
            var thumb = ThumbRect(out bool show);
            if (show && e.Button == MouseButtons.Left && p.X >= Viewport.Right - 14 && Viewport.Contains(p))
            {
                var track = new RectangleF(thumb.X - 6, thumb.Y, thumb.Width + 12, thumb.Height);
                // A press on the thumb, widened by 6 on each side, keeps the grab point; a press
                // elsewhere on the strip centres the thumb under the pointer, applied at once by
                // the OnMouseMove call.
                dragOffset = track.Contains(p) ? p.Y - thumb.Y : thumb.Height / 2;
                draggingThumb = true;
                // Capture keeps move and up events arriving while the pointer is outside the
                // window.
                Capture = true;
                OnMouseMove(e);
                return;
            }
            // arrastre de la ventana desde la zona libre de la barra de título
            var zone = ZoneAt(p);
            if (zone == null && e.Button == MouseButtons.Left && p.Y < TitleH)
            {
                // Releasing capture and sending a caption press hands the drag to Windows' native
                // move loop.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
                return;
            }
            // foco en cajas de texto
            if (zone != null && zone.Id.StartsWith("focus:"))
            {
                // Matches the zone id built in InputBox from the control's hash code.
                foreach (Control c in Controls)
                    if ("focus:" + c.GetHashCode() == zone.Id) { FocusInput(c); return; }
            }
            // A press on anything but an input removes keyboard focus, so a focused field loses
            // its highlight.
            if (zone == null || !zone.Id.StartsWith("focus:")) ActiveControl = null;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Clicks fire on release over the zone under the pointer at that moment, not where the
            // press began; ending a thumb drag consumes the release.
            base.OnMouseUp(e);
            if (draggingThumb) { draggingThumb = false; Capture = false; Invalidate(); return; }
            var p = ToLogical(e.Location);
            var z = ZoneAt(p);
            if (z == null) { OnBackgroundClick(); return; }
            switch (z.Id)
            {
                case "win:close": Close(); return;
                case "win:min": WindowState = FormWindowState.Minimized; return;
                case "win:max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; return;
            }
            // Input zones were handled on press and are not forwarded.
            if (!z.Id.StartsWith("focus:")) OnZoneClick(z.Id, e.Button);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var p = ToLogical(e.Location);
            var z = ZoneAt(p);
            // Double-clicking the empty title bar toggles maximize, like a native caption, but
            // only when Resizable.
            if (z == null && p.Y < TitleH && Resizable) WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            else if (z != null) OnZoneDoubleClick(z.Id);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (Delta 120) scrolls 90 logical units; wheel-up gives positive Delta,
            // hence the minus.
            ScrollBy(-e.Delta / 120f * 90f);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Layout is derived from ClientSize in logical units, so any size change repaints
            // everything.
            Invalidate();
        }
        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.Style |= 0x00020000; return cp; }   // WS_MINIMIZEBOX: minimizar desde la barra de tareas
        }

        // Ventanas sin bordes: WinForms pierde el "sizing" nativo, lo devolvemos con WM_NCHITTEST
        protected override void WndProc(ref Message m)
        {
            // Windows asks WM_GETMINMAXINFO before it maximizes, so the bounds come from the
            // monitor the window is on at that moment.
            if (m.Msg == WM_GETMINMAXINFO)
            {
                // al maximizar, no cubrir la barra de tareas
                var wa = Screen.FromHandle(Handle).WorkingArea;
                // MaximizedBounds is relative to the monitor's origin, so the working area is
                // offset by the screen bounds; a 40-pixel taskbar at the top gives Y 40.
                MaximizedBounds = new Rectangle(wa.X - Screen.FromHandle(Handle).Bounds.X, wa.Y - Screen.FromHandle(Handle).Bounds.Y, wa.Width, wa.Height);
            }
            // Base processing runs first; the edge result then overrides the default hit-test only
            // within the 6-unit border, and only for a normal, resizable window.
            base.WndProc(ref m);
            if (m.Msg == WM_NCHITTEST && Resizable && WindowState == FormWindowState.Normal)
            {
                // LParam packs screen x in the low word and y in the high word, both signed, so
                // negative coordinates on other monitors survive the short casts.
                var p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                int bw = ToPixels(6);
                bool left = p.X < bw, right = p.X >= ClientSize.Width - bw, top = p.Y < bw, bottom = p.Y >= ClientSize.Height - bw;
                // Corners are tested before edges so a corner point gets the diagonal resize.
                if (top && left) m.Result = (IntPtr)HTTOPLEFT;
                else if (top && right) m.Result = (IntPtr)HTTOPRIGHT;
                else if (bottom && left) m.Result = (IntPtr)HTBOTTOMLEFT;
                else if (bottom && right) m.Result = (IntPtr)HTBOTTOMRIGHT;
                else if (left) m.Result = (IntPtr)HTLEFT;
                else if (right) m.Result = (IntPtr)HTRIGHT;
                else if (top) m.Result = (IntPtr)HTTOP;
                else if (bottom) m.Result = (IntPtr)HTBOTTOM;
            }
        }
    }
}
