/*
 * Modal window that paints a title, a word-wrapped message, an optional checkbox and one or two
 * right-aligned buttons. The constructor sizes the window once by running Measure, which uses the
 * same wrapping rule as Render, so the computed height fits the painted content. Clicks arrive as
 * hit-zone ids registered during Render, and the keyboard maps Enter to OK and Escape to Cancel.
 * The static Ask and Show helpers create, show and dispose the dialog; Ask returns true only for
 * OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CaldeVio.Core;

namespace CaldeVio.UI
{
    internal class Dialog : NorrivoWindow
    {
        private readonly string title;
        private readonly string message;
        private readonly string ok;
        private readonly string cancel;
        private readonly string check;
        private readonly Btn okKind;
        /// <summary>
        /// Toggled by the "check" zone and read after the dialog closes by the Ask overload with an
        /// out parameter.
        /// </summary>
        public bool Checked;

        /// <summary>
        /// Logical width: a 24 margin on each side around the 392-wide text column, so 24 + 392 +
        /// 24 = 440.
        /// </summary>
        private const float W = 440;

        private Dialog(string title, string message, string ok, string cancel, Btn okKind, string check)
        {
            this.title = title;
            this.message = message;
            this.ok = ok;
            this.cancel = cancel;
            this.okKind = okKind;
            this.check = check;
            Resizable = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = title;
            using (var gg = CreateGraphics())
            {
                // Scaled like painting, so the text widths measured here agree with the ones
                // Render wraps against.
                gg.ScaleTransform(Scale, Scale);
                float h = Measure(gg);
                SetLogicalSize(W, h);
            }
        }

        private float Measure(Graphics g)
        {
            // These offsets must track Render's vertical layout; changing spacing in one without
            // the other clips or pads the window.
            float h = 88;                         // faixa de título + título
            h += MessageHeight(g) + 18;
            if (check != null) h += 34;
            h += 32 + 20;
            return h;
        }

        private float MessageHeight(Graphics g)
        {
            float h = 0;
            var lines = message.Split('\n');
            // Each '\n' paragraph adds its wrapped line count × 19 plus a 4 gap: paragraphs of 1
            // and 3 lines give 23 + 61 = 84.
            foreach (var ln in lines) h += LineCount(g, ln, Fonts.SansRegular(12.5f), 392) * 19 + 4;
            return h;
        }

        /// <summary>
        /// Greedy word wrap; a lone word wider than max stays on one line because a break needs a
        /// non-empty line, and an empty paragraph still counts as one line.
        /// </summary>
        private static int LineCount(Graphics g, string s, Font f, float max)
        {
            if (string.IsNullOrEmpty(s)) return 1;
            int lines = 1; string line = "";
            foreach (var w in s.Split(' '))
            {
                string t = line.Length == 0 ? w : line + " " + w;
                if (Draw.Width(g, t, f) > max && line.Length > 0) { lines++; line = w; }
                else line = t;
            }
            return lines;
        }

        protected override void Render(Graphics g)
        {
            PaintTitleBar(g, null);
            float y = 64;

            // Faixa de destaque na cor do botão principal.
            var accent = okKind == Btn.Danger ? Palette.Err : okKind == Btn.Amber ? Palette.Amber : Palette.Accent;
            Draw.Fill(g, new RectangleF(0, y - 2, 3, 26), 0, accent);
            Draw.Text(g, title, Fonts.SansBold(15), Palette.TextStrong, 24, y);
            y += 34;

            foreach (var ln in message.Split('\n'))
            {
                int lineCount = LineCount(g, ln, Fonts.SansRegular(12.5f), 392);
                Draw.Wrap(g, ln, Fonts.SansRegular(12.5f), Palette.ToastText, 24, y, 392, lineCount, 19);
                y += lineCount * 19 + 4;
            }
            y += 14;

            if (check != null)
            {
                var box = new RectangleF(24, y, 18, 18);
                // The click zone spans the full text width and 4 above the box, so clicking the
                // label also toggles.
                Hit(new RectangleF(24, y - 4, 392, 26), "check");
                Draw.Card(g, box, 5, Checked ? Palette.Amber : Palette.InputBg, Checked ? Palette.Amber : Palette.ChipBorder);
                if (Checked) Draw.Check(g, box.X + 1, box.Y + 1, 16, Palette.AccentInk, 2);
                Draw.Text(g, check, Fonts.SansRegular(12.5f), Palette.Text, 52, y + 2);
                y += 34;
            }

            // Buttons are placed right to left from 416: OK first, then Cancel to its left with a
            // 10 gap.
            float right = 416;
            float okW = ButtonWidth(g, ok, 96);
            right -= okW;
            Button(g, "ok", ok, right, y, okKind, 34, 96);
            if (cancel != null)
            {
                float cW = ButtonWidth(g, cancel, 90);
                right -= cW + 10;
                Button(g, "cancel", cancel, right, y, Btn.Secondary, 34, 90);
            }
        }

        protected override void OnZoneClick(string id, MouseButtons button)
        {
            // These ids must match the ones passed to Hit and Button in Render.
            if (id == "ok") { DialogResult = DialogResult.OK; Close(); }
            else if (id == "cancel") { DialogResult = DialogResult.Cancel; Close(); }
            else if (id == "check") { Checked = !Checked; Invalidate(); }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Both keys work even without a cancel button, so a single-button Show dialog can
            // still be dismissed with Escape.
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            else if (e.KeyCode == Keys.Return) { DialogResult = DialogResult.OK; Close(); }
        }

        public static bool Ask(IWin32Window owner, string title, string message, string ok, string cancel = "Cancelar", Btn kind = Btn.Primary)
        {
            using (var d = new Dialog(title, message, ok, cancel, kind, null))
                return d.ShowDialog(owner) == DialogResult.OK;
        }

        public static bool Ask(IWin32Window owner, string title, string message, string ok, string cancel, Btn kind, string checkText, out bool checkedValue)
        {
            using (var d = new Dialog(title, message, ok, cancel, kind, checkText))
            {
                bool r = d.ShowDialog(owner) == DialogResult.OK;
                // Read before the using block disposes the dialog.
                checkedValue = d.Checked;
                return r;
            }
        }

        public static void Show(IWin32Window owner, string title, string message, bool error = false)
        {
            // A single "Entendi" button with no cancel; the error flag only switches the button
            // and accent to the danger style.
            using (var d = new Dialog(title, message, "Entendi", null, error ? Btn.Danger : Btn.Primary, null))
            {
                // Sem dono, a janela centralizada na tela inteira.
                if (owner == null) d.StartPosition = FormStartPosition.CenterScreen;
                d.ShowDialog(owner);
            }
        }
    }
}
