/*
 * Shows the account's games with achievements as a scrollable card grid under a summary panel, and
 * runs unlock or sync passes over them one game at a time. Reload loads the catalog off the UI
 * thread into games, and ApplyView turns games into stats and the filtered, sorted view list that
 * every paint reads. Clicks arrive as zone ids through OnZoneClick, which opens a game, changes
 * sort, filter or extras, reloads, or starts a batch. While batch is set, its popup covers the
 * window and takes every click, and a batch first waits for any background progress refresh
 * started by OnActivated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CaldeVio.Core;

namespace CaldeVio.UI
{
    /// <summary>
    /// The library: your games laid out like the Steam games page, each one carrying its live
    /// progress, so that you see at a glance how far along you are everywhere.
    /// </summary>
    internal class LibraryForm : NorrivoWindow
    {
        /// <summary>
        /// Layout sizes in logical units. Pad is the side margin, which is why several widths below
        /// subtract 40 (two pads). CardMinW and Gap decide how many grid columns fit.
        /// </summary>
        private const float Pad = 20f;
        private const float ToolbarH = 98f;
        private const float CardMinW = 232f;
        private const float Gap = 14f;

        private readonly GameCatalog catalog;
        /// <summary>
        /// Every entry the catalog returned, demos and mods included. Reload replaces it and
        /// AddById appends to it, so it is the source for lookups by AppID.
        /// </summary>
        private List<GameEntry> games = new List<GameEntry>();
        /// <summary>
        /// The subset actually drawn in the grid, rebuilt only by ApplyView. A card's index here
        /// fixes its row and column.
        /// </summary>
        private List<GameEntry> view = new List<GameEntry>();
        private LibraryStats stats = new LibraryStats();
        /// <summary>
        /// Starts true so the first paint shows the spinner and status before OnShown has called
        /// Reload.
        /// </summary>
        private bool loading = true;
        private string status = "Conectando a Steam…";

        private string sort = "name";       // name | progress | count | recent
        private string filter = "all";      // all | progress | done | nodata
        private bool showExtras;
        private readonly TextBox search;
        private readonly TextBox appIdBox;
        /// <summary>
        /// Tick count of the last launch per AppID. Open uses it to drop a second launch of the
        /// same game within 2.5 seconds.
        /// </summary>
        private readonly Dictionary<uint, int> lastLaunch = new Dictionary<uint, int>();
        /// <summary>
        /// Set to construction time, so OnActivated skips its refresh during the first 4 seconds
        /// after the window opens.
        /// </summary>
        private int lastRefresh = Environment.TickCount;
        /// <summary>
        /// Starts as an already finished task, so RunBatch's await returns at once when no
        /// background refresh has run.
        /// </summary>
        private Task refreshing = Task.CompletedTask;

        /// <summary>
        /// Null means no popup. Set by RunBatch, it stays after the run ends so the result can be
        /// read, and the close button clears it.
        /// </summary>
        private BatchState batch;
        /// <summary>
        /// Counters and issue list for one unlock or sync pass, written by RunBatch on the UI
        /// thread and read by PaintBatch.
        /// </summary>
        private class BatchState
        {
            public bool Sync;
            public bool Running;
            public bool Cancelled;
            /// <summary>
            /// Total is the target count and Done the games processed so far. Skipped counts games
            /// that returned neither unlocks nor rejections. GamesChanged counts games with at
            /// least one unlock.
            /// </summary>
            public int Total, Done, Unlocked, Skipped, Failed, GamesChanged;
            public GameEntry Current;
            public readonly List<string[]> Issues = new List<string[]>();   // name, detail, tone
        }

        /// <summary>
        /// Builds the two text inputs and wires their keys. Data loading waits for OnShown.
        /// </summary>
        public LibraryForm(GameCatalog catalog)
        {
            this.catalog = catalog;
            Text = "Trofix";
            SetLogicalSize(1200, 780);
            SetLogicalMin(880, 560);

            search = MakeInput(80);
            // Any edit rebuilds the view and scrolls to the top, because the old offset could lie
            // past the end of a shorter result list.
            search.TextChanged += delegate { ApplyView(); ScrollTo(0); };
            search.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Escape clears the query, and clearing fires TextChanged, which restores the full
                // view.
                if (e.KeyCode == Keys.Escape) { search.Text = ""; e.SuppressKeyPress = true; }
                // Enter opens a game only when the query narrows the view to exactly one.
                if (e.KeyCode == Keys.Return && view.Count == 1) { Open(view[0]); e.SuppressKeyPress = true; }
            };
            appIdBox = MakeInput(10);
            appIdBox.KeyPress += delegate(object s, KeyPressEventArgs e)
            {
                // Blocks any typed character that is neither a digit nor a control key, so
                // backspace still works. AddById parses the text again anyway.
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
            };
            appIdBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter submits the AppID. Suppressing the key stops it from reaching the box as
                // input.
                if (e.KeyCode == Keys.Return) { AddById(); e.SuppressKeyPress = true; }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Do not focus any field on launch: a focused search box would open with a blinking
            // cursor on it. The user decides where to type.
            ActiveControl = null;
            // The returned task is not awaited. Reload runs on and repaints through Invalidate.
            Reload();
        }

        /// <summary>
        /// Reports animation only while a spinner is on screen, meaning during the load and while a
        /// batch runs.
        /// </summary>
        protected override bool Animating => loading || (batch != null && batch.Running);

        // ---------------- data ----------------

        private async Task Reload()
        {
            // The Invalidate here shows the spinner at once. This matters for reloads, when the
            // grid was visible before.
            loading = true;
            Invalidate();
            // Progress<T> captures the synchronization context it is created on, so status updates
            // from the background load run on the UI thread and can repaint safely.
            var progress = new Progress<string>(s => { status = s; Invalidate(); });
            try
            {
                // Task.Run with an async delegate unwraps the inner task, so the awaited value is
                // the list itself, not a nested task.
                games = await Task.Run(() => catalog.LoadAsync(progress));
            }
            catch (Exception ex)
            {
                // On failure the grid shows the empty card and a toast shows the error for 6
                // seconds.
                games = new List<GameEntry>();
                Say("Falha ao carregar a biblioteca: " + ex.Message, Palette.Err, 6000);
            }
            loading = false;
            ApplyView();
        }

        private void ApplyView()
        {
            // Stats always cover normal games only, whatever the search, filter or extras toggle
            // says, so the summary does not shrink while filtering.
            stats = LibraryStats.From(games.Where(g => g.Type == "normal"));

            string q = search.Text.Trim();
            IEnumerable<GameEntry> seq = games;
            if (!showExtras) seq = seq.Where(g => g.Type == "normal");
            if (q.Length > 0)
            {
                uint id;
                // A numeric query matches the exact AppID or a name containing the digits. For
                // example, "440" matches the game with Id 440 and any name containing "440".
                seq = uint.TryParse(q, out id)
                    ? seq.Where(g => g.Id == id || g.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    : seq.Where(g => g.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0);
            }
            switch (filter)
            {
                // A game counts as in progress only with synced user data and not yet complete.
                // Games with no Progress or no user data only appear under "nodata".
                case "progress": seq = seq.Where(g => g.Progress?.HasUserData == true && !g.Progress.Complete); break;
                case "done":     seq = seq.Where(g => g.Progress?.Complete == true && g.Progress.HasUserData); break;
                case "nodata":   seq = seq.Where(g => g.Progress == null || !g.Progress.HasUserData); break;
            }
            // ToList freezes the result, so painting does not run the filters again on each frame.
            view = GameCatalog.Sort(seq, sort).ToList();
            Invalidate();
        }

        // ---------------- painting ----------------

        protected override void Render(Graphics g)
        {
            // The subtitle is left out while loading, because the game count is not known yet.
            PaintTitleBar(g, loading ? null : games.Count + " jogos com conquistas na sua conta");
            // The scrollable area starts below the title bar and the fixed toolbar and fills the
            // rest of the window.
            Viewport = new RectangleF(0, TitleH + ToolbarH, LogicalWidth, LogicalHeight - TitleH - ToolbarH);
            BeginScroll(g);
            float y = Viewport.Y + 18;
            if (loading)
            {
                PaintLoading(g, y);
                y += 300;
            }
            else
            {
                // The summary sits above the grid only in the unfiltered, unsearched state, and
                // adds 26 units of space before the grid.
                if (search.Text.Trim().Length == 0 && filter == "all") { y = PaintSummary(g, y); y += 26; }
                y = PaintGrid(g, y);
            }
            // Content height is measured from the viewport top, plus a 30-unit bottom margin.
            EndScroll(g, y - Viewport.Y + 30);
            // The toolbar is drawn after the scrolled content so cards scrolled up slide beneath
            // it. The batch popup is drawn last so it covers everything.
            PaintToolbar(g);
            if (batch != null) PaintBatch(g);
        }

        private void PaintToolbar(Graphics g)
        {
            float W = LogicalWidth;
            float barY = TitleH;
            using (var b = new SolidBrush(Palette.HeaderBg)) g.FillRectangle(b, 0, barY, W, ToolbarH);
            using (var pen = new Pen(Palette.Div)) g.DrawLine(pen, 0, barY + ToolbarH - 0.5f, W, barY + ToolbarH - 0.5f);

            float y = barY + Gap;
            // Bulk action and refresh on the right
            string bulkLabel = "Desbloquear tudo em todos os jogos";
            // The right-hand buttons are laid out right to left. Bulk sits at the right margin and
            // reload sits 8 units to its left, and both are disabled while loading or while a
            // batch exists.
            float bbW = ButtonWidth(g, bulkLabel);
            float rx = W - Pad - bbW;
            Button(g, "bulk", bulkLabel, rx, y, Btn.Amber, 34, 0, !loading && batch == null,
                   "Libera todas as conquistas possíveis de todos os seus jogos, um por vez");
            float reW = ButtonWidth(g, "Atualizar");
            rx -= reW + 8;
            Button(g, "reload", "Atualizar", rx, y, Btn.Secondary, 34, 0, !loading && batch == null);

            // The search width is clamped between 220 and 420 and otherwise fills the space up to
            // the buttons. For example, if rx is 700, then 700 - 20 - 16 = 664, which is clamped
            // to 420.
            float searchW = Math.Max(220, Math.Min(420, rx - Pad - 16));
            InputBox(g, search, new RectangleF(Pad, y, searchW, 34), "Buscar jogo pelo nome ou AppID", true);

            // Second line: filters, sort, extras toggle
            float y2 = barY + 58;
            float sx = Pad;
            // Segmented returns the width it used, so sx advances past it plus a 12-unit gap. The
            // sort control follows the "Ordenar" label the same way.
            sx += Segmented(g, "filter",
                   new[] { "all", "progress", "done", "nodata" },
                   new[] { "Todos", "Em andamento", "Completos", "Sem dados" }, filter, sx, y2, 28) + 12;
            Font f = Fonts.SansRegular(11.5f);
            Draw.Text(g, "Ordenar", f, Palette.Label, sx, y2 + 8);
            sx += Draw.Width(g, "Ordenar", f) + 8;
            sx += Segmented(g, "sort",
                   new[] { "name", "progress", "count", "recent" },
                   new[] { "A–Z", "Progresso", "Mais conquistas", "Recentes" }, sort, sx, y2, 28) + 12;

            RectangleF tr = new RectangleF(sx, y2, 0, 28);
            string extLabel = "Demos e mods";
            tr.Width = Draw.Width(g, extLabel, Fonts.SansBold(11.5f)) + 40;
            // The extras toggle is drawn and clickable only when its right edge leaves 210 units
            // free. That keeps it clear of the 150-unit AppID box and the right margin on narrow
            // windows.
            if (tr.Right < W - 210)
            {
                Hit(tr, "extras");
                Draw.Card(g, tr, 8, showExtras ? Palette.WithAlpha(Palette.Accent, 30) : Palette.InputBg,
                    showExtras ? Palette.WithAlpha(Palette.Accent, 140) : (IsHover("extras") ? Palette.ToastBorder : Palette.ChipBorder));
                // A 14-unit checkbox square sits inside the pill. It is filled with the accent
                // colour and checked when extras are shown.
                RectangleF sq = new RectangleF(tr.X + 9, tr.Y + 7, 14, 14);
                Draw.Card(g, sq, 4, showExtras ? Palette.Accent : Palette.WinBg, showExtras ? Palette.Accent : Palette.ChipBorder);
                if (showExtras) Draw.Check(g, sq.X, sq.Y, 14, Palette.AccentInk, 1.8f);
                Draw.Text(g, extLabel, Fonts.SansBold(11.5f), showExtras ? Palette.Text : Palette.ChipText, tr.X + 30, tr.Y + 8);
            }

            // The AppID box is right-aligned on the second row, under the buttons.
            float aw = 150;
            var addr = new RectangleF(W - Pad - aw, y2, aw, 28);
            InputBox(g, appIdBox, addr, "Abrir por AppID", false);
        }

        private void PaintLoading(Graphics g, float y)
        {
            float cx = LogicalWidth / 2f;
            // The spinner sits 110 units below the content top, and the latest status string from
            // Reload's progress callback is centred under it.
            Draw.Spinner(g, cx, y + 110, 18, Spin, Palette.Accent);
            var sub = new RectangleF(0, y + 145, LogicalWidth, 20);
            Draw.Center(g, status, Fonts.SansRegular(13f), Palette.Sub, sub);
        }

        private float PaintSummary(Graphics g, float y)
        {
            float x = Pad, w = LogicalWidth - 40;
            float h = 214;
            var panel = new RectangleF(x, y, w, h);
            Draw.Card(g, panel, 12, Palette.CardBg, Palette.Div);

            Draw.Text(g, "SEU RESUMO", Fonts.SansBold(10.5f), Palette.Label, x + 22, y + 20);
            // The difference between the summary's game count and the games with data. Zero
            // changes the subtitle wording and hides the sync button.
            int missing = stats.Games - stats.GamesWithData;
            string sub = missing == 0
                ? "Progresso de todos os " + stats.Games + " jogos"
                : "Progresso de " + stats.GamesWithData + " de " + stats.Games + " jogos";
            Draw.TextClip(g, sub, Fonts.SansRegular(11), Palette.Faint, x + 112, y + 20, w - 400);

            // "Sync all" lives in the little header of the card. Only shown when there is
            // actually something to find out.
            if (missing > 0)
            {
                string slabel = "Sincronizar " + missing + " jogos sem dados";
                float slw = ButtonWidth(g, slabel);
                // The button is disabled while any batch popup exists, matching the toolbar
                // buttons.
                Button(g, "sync", slabel, x + w - Pad - slw, y + 12, Btn.Secondary, 28, 0, batch == null,
                       "Busca na Steam o progresso dos jogos que faltam (só leitura, não altera nada)");
            }

            // Big ring
            float R = 128;
            var ring = new RectangleF(x + 26, y + 52, R, R);
            using (var track = new Pen(Palette.TrackOff, 11)) g.DrawEllipse(track, ring);
            // The percent becomes degrees clockwise from the top (-90). Math.Max(2, ...) keeps a
            // tiny non-zero share visible as a short arc, and a full 100% turns the ring amber.
            float sweep = 360f * stats.Percent;
            if (sweep > 0)
            {
                using (var arc = new Pen(stats.Percent >= 1 ? Palette.AmberHi : Palette.Accent, 11)
                       { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, ring, -90, Math.Max(2, sweep));
            }
            Draw.Center(g, Pct(stats.Percent), Fonts.SansBold(26), Palette.TextStrong, new RectangleF(ring.X, ring.Y + 40, R, 34));
            Draw.Center(g, "concluído", Fonts.SansRegular(11.5f), Palette.Muted, new RectangleF(ring.X, ring.Y + 74, R, 18));

            // Six stats in two rows of three
            bool wide = w >= 1040;
            float bx = ring.Right + 34;
            // Three equal columns fill the space after the ring. For example, with w = 1160 in
            // wide mode, bx - x = 26 + 128 + 34 = 188, so bw = (800 - 188 - 20) / 3 ≈ 197.
            float bw = ((wide ? w - 360 : w - Pad) - (bx - x) - Pad) / 3;
            float bh = 66;
            var boxes = new[]
            {
                (N(stats.Total),          "conquistas no total",       Palette.TextStrong),
                (N(stats.Unlocked),       "desbloqueadas",             Palette.Success),
                (N(stats.Locked),         "bloqueadas",                Palette.Sub),
                (N(stats.Unlockable),     "dá pra liberar agora",      Palette.Accent),
                (N(stats.Protected + stats.DlcLocked), stats.DlcLocked > 0 ? "protegidas ou de DLC que você não tem" : "protegidas (só no jogo)", Palette.Err),
                (N(stats.Perfect),        "jogos 100% completos",      Palette.AmberHi),
            };
            for (int i = 0; i < boxes.Length; i++)
            {
                // i % 3 gives the column and i / 3 the row, so items 0–2 fill the top row and 3–5
                // the bottom, each step adding the box size plus 10.
                float cx = bx + (i % 3) * (bw + 10);
                float cy = y + 50 + (i / 3) * (bh + 10);
                var box = new RectangleF(cx, cy, bw, bh);
                Draw.Card(g, box, 9, Palette.HeaderBg, Palette.Div);
                Draw.Fill(g, new RectangleF(cx, cy + Gap, 3, bh - 28), 1.5f, boxes[i].Item3);
                Draw.Text(g, boxes[i].Item1, Fonts.SansBold(21), boxes[i].Item3, cx + 16, cy + 12);
                Draw.TextClip(g, boxes[i].Item2, Fonts.SansRegular(11.5f), Palette.Muted, cx + 16, cy + 41, bw - 24);
            }

            // Ranking only where there is room for it beside the boxes
            if (wide)
            {
                float rightX = x + w - 340;
                float miniW = 318;
                // "Almost there" lists the three started but unfinished games with the highest
                // percent. It needs user data and at least one unlock.
                var byPct = games.Where(gm => gm.Type == "normal" && gm.Progress != null
                    && gm.Progress.HasUserData && !gm.Progress.Complete && gm.Progress.Unlocked > 0)
                    .OrderByDescending(gm => gm.Progress.Percent).Take(3).ToList();
                // This ranking only needs Progress to exist, since Total is read without user
                // data. Games still awaiting sync can appear here.
                var byCount = games.Where(gm => gm.Type == "normal" && gm.Progress != null)
                    .OrderByDescending(gm => gm.Progress.Total).Take(3).ToList();
                MiniList(g, "QUASE LÁ", byPct, rightX, y + 50, miniW, gm => Pct(gm.Progress.Percent), Palette.Accent);
                MiniList(g, "MAIS CONQUISTAS", byCount, rightX, y + 128, miniW, gm => N(gm.Progress.Total), Palette.AmberHi);
            }
            return y + h;
        }

        private void MiniList(Graphics g, string label, List<GameEntry> items, float x, float y, float w,
                              Func<GameEntry, string> right, Color accent)
        {
            Draw.Text(g, label, Fonts.SansBold(10), Palette.Label, x, y);
            // An empty ranking shows a dash instead of rows.
            if (items.Count == 0)
            {
                Draw.Text(g, "—", Fonts.SansRegular(11.5f), Palette.Faint, x, y + 22);
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                GameEntry gm = items[i];
                var rowR = new RectangleF(x - 6, y + 16 + i * 20, w + 6, 20);
                // Rows use the same "open:" zone id as the grid cards, so OnZoneClick launches the
                // game from either place.
                string id = "open:" + gm.Id;
                Hit(rowR, id);
                if (IsHover(id)) Draw.Fill(g, rowR, 5, Palette.CardHover);
                string r = right(gm);
                float rw = Draw.Width(g, r, Fonts.SansBold(11.5f));
                Draw.TextClip(g, gm.Name, Fonts.SansRegular(11.5f), IsHover(id) ? Palette.TextStrong : Palette.Text, x, rowR.Y + 4,
                              w - rw - 16);
                Draw.Text(g, r, Fonts.SansBold(11.5f), accent, x + w - rw - 4, rowR.Y + 4);
            }
        }

        private float PaintGrid(Graphics g, float y)
        {
            float x = Pad, W = LogicalWidth - 40;
            // The header switches to a match count whenever a search or filter is active, with
            // singular wording for exactly one result.
            string lead = search.Text.Trim().Length > 0 || filter != "all"
                ? view.Count + (view.Count == 1 ? " jogo encontrado" : " jogos encontrados")
                : "SEUS JOGOS";
            Draw.Text(g, lead, Fonts.SansBold(10.5f), Palette.Label, x + 2, y); y += 22;

            if (view.Count == 0)
            {
                var er = new RectangleF(x, y, W, 160);
                Draw.Card(g, er, 12, Palette.CardBg, Palette.Div);
                Draw.Trophy(g, er.X + W / 2 - 16, er.Y + 34, 32, Palette.Faint);
                // The message tells an empty library apart from a filter that matched nothing.
                Draw.Center(g, games.Count == 0 ? "Nenhum jogo com conquistas encontrado." : "Nenhum jogo com esse filtro.",
                    Fonts.SansRegular(13f), Palette.Sub, new RectangleF(er.X, er.Y + 84, W, 22));
                Draw.Center(g, "Dica: digite um AppID em “Abrir por AppID” para abrir um jogo fora da lista.",
                    Fonts.SansRegular(11.5f), Palette.Faint, new RectangleF(er.X, er.Y + 110, W, 20));
                return y + 160;
            }

            // The column count is as many CardMinW cards as fit with gaps, at least one. For
            // example, W = 1160 gives (1174) / 246 = 4 columns, cw = (1160 - 42) / 4 = 279.5,
            // cover height ≈ 130.6 and card height ≈ 204.6.
            int cols = Math.Max(1, (int)((W + Gap) / (CardMinW + Gap)));
            float cw = (W - Gap * (cols - 1)) / cols;
            // The cover height keeps the 460:215 capsule ratio at whatever width the column gets.
            float ih = cw * 215f / 460f;
            float ch = ih + 74;
            for (int i = 0; i < view.Count; i++)
            {
                float cx = x + (i % cols) * (cw + Gap);
                float cy = y + (i / cols) * (ch + Gap);
                // Cards that InView rejects for the current scroll position are skipped. Skipped
                // cards are not drawn and register no hit zone.
                if (!InView(cy, ch)) continue;
                PaintCard(g, view[i], new RectangleF(cx, cy, cw, ch), ih);
            }
            // Ceiling division, so a partly filled last row still adds its full height. For
            // example, 9 games in 4 columns give 3 rows.
            int rows = (view.Count + cols - 1) / cols;
            return y + rows * (ch + Gap);
        }

        private void PaintCard(Graphics g, GameEntry gm, RectangleF r, float imgH)
        {
            string id = "open:" + gm.Id;
            Hit(r, id, gm.Name);
            bool hover = IsHover(id);
            GameProgress p = gm.Progress;
            // Completion counts only with synced user data, so a bare Complete flag without data
            // earns no amber border or badge.
            bool complete = p != null && p.HasUserData && p.Complete;

            Color bd = hover ? Palette.WithAlpha(Palette.Accent, 200) : (complete ? Palette.WithAlpha(Palette.Amber, 110) : Palette.Div);
            Draw.Card(g, r, 10, hover ? Palette.CardHover : Palette.CardBg, bd);

            // Cover (small_capsule: 460x215). Loaded once, kept in a shared cache; while it
            // arrives the card shows the game's own initials on a quiet tile, so the grid never
            // has a blank hole in it.
            RectangleF img = new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, imgH);
            Bitmap cover = ImageCache.Get(gm.CoverKey, gm.CoverUrls);
            if (cover != null)
            {
                Draw.Image(g, cover, img, 9.5f, true);
                // On hover, a translucent black layer darkens the cover so the "Abrir" button
                // stands out.
                if (hover) using (var shade = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                    using (var p2 = Draw.RoundTop(img, 9.5f)) g.FillPath(shade, p2);
            }
            else
            {
                using (var b = new SolidBrush(Palette.Hex("202328")))
                using (var p2 = Draw.RoundTop(img, 9.5f)) g.FillPath(b, p2);
                Draw.Center(g, Initials(gm.Name), Fonts.SansBold(28), Palette.WithAlpha(Palette.Sub, 120), img);
            }

            // Trophy badge on finished games
            float bx = img.Right - 8;
            if (complete)
            {
                float bw = Draw.Width(g, "100%", Fonts.SansBold(10)) + 34;
                var badge = new RectangleF(bx - bw, img.Y + 8, bw, 22);
                Draw.Card(g, badge, 11, Palette.WithAlpha(Palette.WinBg, 225), Palette.WithAlpha(Palette.Amber, 200));
                Draw.Trophy(g, badge.X + 7, badge.Y + 4, 14, Palette.AmberHi);
                Draw.Text(g, "100%", Fonts.SansBold(10), Palette.AmberHi, badge.X + 24, badge.Y + 6);
            }

            // Hover "Abrir" button
            if (hover)
            {
                var ob = new RectangleF(img.X + img.Width / 2 - 46, img.Y + img.Height / 2 - 15, 92, 30);
                Draw.Card(g, ob, 15, Palette.Accent, Palette.Accent);
                Draw.Center(g, "Abrir", Fonts.SansBold(12), Palette.AccentInk, ob);
            }

            // Caption: name + share + bar
            float tx = r.X + 12, tw = r.Width - 24;
            float ty = img.Bottom + 11;
            Draw.TextClip(g, gm.Name, Fonts.SansBold(12.5f), Palette.TextStrong, tx, ty, tw);

            float py = ty + 24;
            // Without Progress, or without user data, the caption ends with a one-line hint and
            // the card draws no bar or chip.
            if (p == null) { Draw.TextClip(g, "Sem dados · use Sincronizar no resumo", Fonts.SansRegular(11), Palette.Faint, tx, py + 6, tw); return; }
            if (!p.HasUserData) { Draw.TextClip(g, p.Total + " conquistas · progresso ainda não sincronizado", Fonts.SansRegular(11), Palette.Faint, tx, py + 6, tw); return; }
            {
                RectangleF track = new RectangleF(tx, py, tw, 5);
                Draw.Fill(g, track, 2.5f, Palette.TrackOff);
                // The fill is at least 5 units wide, so a game with one unlock still shows a
                // visible dot.
                if (p.Unlocked > 0)
                    Draw.Fill(g, new RectangleF(track.X, track.Y, Math.Max(5, track.Width * p.Percent), 5), 2.5f,
                              complete ? Palette.AmberHi : Palette.Accent);
                string left = p.Unlocked + " / " + p.Total;
                Draw.Text(g, left, Fonts.SansBold(11), Palette.Text, tx, py + 14);
                float x2 = tx + Draw.Width(g, left, Fonts.SansBold(11)) + 8;
                Draw.Text(g, Pct(p.Percent), Fonts.SansRegular(11), Palette.Muted, x2, py + 14);

                // Status hint, right-aligned like the badges on a Steam card
                string hint = null; Color tone = Palette.Accent;
                // Only one chip is shown, chosen in priority order: unlockable count on unfinished
                // games first, then protected, then DLC-locked.
                if (!complete && p.Unlockable > 0) { hint = "+" + p.Unlockable + " liberáveis"; tone = Palette.Accent; }
                else if (p.ProtectedLocked > 0) { hint = p.ProtectedLocked + " protegidas"; tone = Palette.Err; }
                else if (p.DlcLocked > 0) { hint = p.DlcLocked + " de DLC"; tone = Palette.RarRare; }
                if (hint != null)
                {
                    float hw = Draw.Width(g, hint, Fonts.SansBold(10)) + 14;
                    var chip = new RectangleF(r.Right - 12 - hw, py + 11, hw, 18);
                    Draw.Card(g, chip, 9, Palette.WithAlpha(tone, 26), Palette.WithAlpha(tone, 90));
                    Draw.Center(g, hint, Fonts.SansBold(10), tone, chip);
                }
            }
        }

        private void PaintBatch(Graphics g)
        {
            using (var shade = new SolidBrush(Color.FromArgb(190, 10, 11, 13)))
                g.FillRectangle(shade, 0, TitleH, LogicalWidth, LogicalHeight - TitleH);

            var state = batch;
            // The issue list is hidden while running and shown once the batch ends. At most five
            // rows are listed.
            var issues = state.Running ? new List<string[]>() : state.Issues;
            int rows = Math.Min(5, issues.Count);
            // The popup grows with the issues. For example, 7 issues give rows = 5 and H = 300 +
            // 34 + 110 + 20 = 464, where the last 20 is the "e mais" line.
            float W = 560, H = 300 + (rows > 0 ? 34 + rows * 22 + (issues.Count > rows ? 20 : 0) : 0);
            // The box is centred in the area below the title bar. The dark fill behind it is
            // offset 3 and 6 units to act as a shadow.
            var box = new RectangleF((LogicalWidth - W) / 2, TitleH + (LogicalHeight - TitleH - H) / 2, W, H);

            using (var sh = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) g.FillRectangle(sh, box.X + 3, box.Y + 6, W, H);
            Draw.Card(g, box, 14, Palette.CardBg, Palette.ToastBorder);

            string h1 = state.Sync
                ? (state.Running ? "Sincronizando seus jogos"
                   : state.Cancelled ? "Sincronização interrompida" : "Sincronização concluída")
                : (state.Running ? "Desbloqueando conquistas"
                   : state.Cancelled ? "Desbloqueio interrompido" : "Desbloqueio concluído");
            Color accent = state.Sync ? Palette.Accent : Palette.Amber;
            Draw.Fill(g, new RectangleF(box.X, box.Y + 22, 3, 26), 0, accent);
            Draw.Text(g, h1, Fonts.SansBold(16), Palette.TextStrong, box.X + 24, box.Y + 24);

            float y = box.Y + 66;
            GameEntry cur = state.Current;
            // While running, the popup shows the current game's cover and a spinner. Otherwise it
            // shows the final totals, and what those totals mean depends on Sync.
            if (cur != null && state.Running)
            {
                var thumb = new RectangleF(box.X + 24, y, 128, 60);
                Bitmap bg = ImageCache.Get(cur.CoverKey, cur.CoverUrls);
                if (bg != null) Draw.Image(g, bg, thumb, 7, false);
                else Draw.Fill(g, thumb, 7, Palette.HeaderBg);
                Draw.TextClip(g, cur.Name, Fonts.SansBold(13), Palette.Text, thumb.Right + 14, y + 10, W - 190);
                Draw.Spinner(g, thumb.Right + 22, y + 44, 7, Spin, accent);
                Draw.Text(g, state.Sync ? "lendo progresso…" : "liberando…", Fonts.SansRegular(11.5f), Palette.Muted, thumb.Right + 36, y + 38);
            }
            else
            {
                Draw.Trophy(g, box.X + 24, y + 12, 36, state.Cancelled ? Palette.Sub : (state.Sync ? Palette.Accent : Palette.AmberHi));
                Draw.Text(g, state.Sync ? state.GamesChanged + " jogos sincronizados" : state.Unlocked + " conquistas liberadas",
                          Fonts.SansBold(15), Palette.TextStrong, box.X + 74, y + 12);
                Draw.Text(g, state.Sync ? state.Unlocked + " conquistas encontradas" : "em " + state.GamesChanged + " jogos",
                          Fonts.SansRegular(12), Palette.Muted, box.X + 74, y + 36);
            }
            y += 84;

            var track = new RectangleF(box.X + 24, y, W - 48, 8);
            Draw.Fill(g, track, 4, Palette.TrackOff);
            // An empty target list shows a full bar instead of dividing by zero.
            float frac = state.Total == 0 ? 1f : (float)state.Done / state.Total;
            if (frac > 0) Draw.Fill(g, new RectangleF(track.X, track.Y, Math.Max(8, track.Width * frac), 8), 4, accent);
            Draw.Text(g, state.Done + " de " + state.Total + " jogos", Fonts.SansRegular(11.5f), Palette.Sub, track.X, y + 18);
            string summary = state.Sync
                ? state.GamesChanged + " com conquistas · " + state.Skipped + " sem conquistas · " + state.Failed + " com erro"
                : "+" + state.Unlocked + " liberadas · " + state.Skipped + " sem pendências · " + state.Failed + " com erro";
            float sw = Draw.Width(g, summary, Fonts.SansRegular(11.5f));
            Draw.Text(g, summary, Fonts.SansRegular(11.5f), Palette.Muted, track.Right - sw, y + 18);
            y += 48;

            if (rows > 0)
            {
                Draw.Text(g, "JOGOS COM PROBLEMA", Fonts.SansBold(10), Palette.Label, box.X + 24, y);
                y += Pad;
                for (int i = 0; i < rows; i++)
                {
                    using (var dot = new SolidBrush(issues[i][2] == "err" ? Palette.Err : Palette.Amber))
                        g.FillEllipse(dot, box.X + 25, y + 5, 6, 6);
                    // The name column is at most 200 units wide. The detail text starts right
                    // after the name's actual width and is clipped to the rest of the box.
                    float nw = Math.Min(200, Draw.Width(g, issues[i][0], Fonts.SansBold(11.5f)));
                    Draw.TextClip(g, issues[i][0], Fonts.SansBold(11.5f), Palette.Text, box.X + 38, y, 200);
                    Draw.TextClip(g, issues[i][1], Fonts.SansRegular(11.5f), Palette.Muted, box.X + 38 + nw + 10, y, W - 72 - nw - 10);
                    y += 22;
                }
                if (issues.Count > rows) Draw.Text(g, "e mais " + (issues.Count - rows) + "…", Fonts.SansRegular(11), Palette.Faint, box.X + 38, y);
            }

            float by = box.Bottom - 54;
            if (state.Running)
            {
                float sbw = ButtonWidth(g, "Parar");
                Button(g, "batch:stop", "Parar", box.Right - 24 - sbw, by, Btn.Secondary);
                // Stopping only takes effect between games, which is why the hint says the current
                // game finishes first.
                Draw.TextClip(g, "Termina o jogo atual e para.", Fonts.SansRegular(11), Palette.Faint, box.X + 24, by + 11, W - sbw - 70);
            }
            else
            {
                float cbw = ButtonWidth(g, "Fechar", 96);
                Button(g, "batch:close", "Fechar", box.Right - 24 - cbw, by, Btn.Primary, 34, 96);
                if (issues.Count > 0) Draw.TextClip(g, "Lista completa em erros-desbloqueio.txt, na pasta do app.",
                                                    Fonts.SansRegular(11), Palette.Faint, box.X + 24, by + 11, W - cbw - 70);
            }
        }

        // ---------------- batch ----------------

        private async Task RunBatch(List<GameEntry> targets, bool sync)
        {
            // The state is created before awaiting the refresh, so the popup appears and the other
            // buttons are disabled at once.
            batch = new BatchState { Running = true, Total = targets.Count, Sync = sync };
            Invalidate();
            // Waits for a background refresh started in OnActivated, so its RefreshProgress calls
            // never overlap the batch's own calls on the same entries.
            await refreshing;
            foreach (GameEntry gm in targets)
            {
                // Cancellation is checked once per game, so the current game's worker call always
                // runs to the end.
                if (batch.Cancelled) break;
                batch.Current = gm;
                Invalidate();
                // Each game's work runs on a pool thread. After the await, the counters are
                // updated back on the UI thread.
                Worker.Result r = await Task.Run(() => sync ? Worker.RunSync(gm.Id) : Worker.RunUnlockAll(gm.Id));
                if (r.Error != null)
                {
                    batch.Failed++;
                    batch.Issues.Add(new[] { gm.Name, r.Error, "err" });
                }
                else if (r.Unlocked == 0 && r.Rejected == 0)
                    batch.Skipped++;
                else
                {
                    batch.Unlocked += r.Unlocked;
                    if (r.Unlocked > 0) batch.GamesChanged++;
                    // Rejections are listed as a "skip" issue, which gets an amber dot. Worker
                    // errors are "err" issues, which get a red dot.
                    if (r.Rejected > 0)
                        batch.Issues.Add(new[] { gm.Name, r.Rejected + " recusadas pela Steam: " + r.RejectedSample, "skip" });
                }
                batch.Done++;
                // Refresh this game's number so the library behind the box is already up to date
                await Task.Run(() => catalog.RefreshProgress(gm));
                Invalidate();
            }
            batch.Running = false;
            batch.Current = null;
            // The log is written only when there are issues. Each write replaces the previous
            // file, and a failed write is ignored so the popup still shows the result.
            if (batch.Issues.Count > 0)
                try
                {
                    File.WriteAllLines(Path.Combine(Paths.AppData, "erros-desbloqueio.txt"),
                        batch.Issues.Select(i => DateTime.Now.ToString("s") + "\t" + i[0] + "\t" + i[1]));
                }
                catch { }
            // Rebuilds stats and the view, so the summary and sort order reflect the refreshed
            // progress.
            ApplyView();
        }

        protected override void OnZoneClick(string id, MouseButtons button)
        {
            // While the batch popup is open, only its own buttons exist.
            if (batch != null)
            {
                // Stop only sets the flag that RunBatch reads before the next game. The popup
                // stays until close clears batch.
                if (id == "batch:stop") { batch.Cancelled = true; Say("Parando depois do jogo atual…", Palette.Amber, 2800); }
                else if (id == "batch:close") { batch = null; Invalidate(); }
                return;
            }
            if (id.StartsWith("open:"))
            {
                // Zone ids for cards are "open:" followed by the AppID, so the text after the
                // 5-character prefix parses back to the id.
                uint appId = uint.Parse(id.Substring(5), CultureInfo.InvariantCulture);
                GameEntry gm = games.FirstOrDefault(x => x.Id == appId);
                if (gm != null) Open(gm);
            }
            else if (id.StartsWith("sort:")) { sort = id.Substring(5); ApplyView(); }
            else if (id.StartsWith("filter:")) { filter = id.Substring(7); ApplyView(); ScrollTo(0); }
            else if (id == "extras") { showExtras = !showExtras; ApplyView(); }
            else if (id == "reload") Reload();
            else if (id == "bulk") AskBatch();
            else if (id == "sync") StartSync();
        }

        /// <summary>
        /// Asks for confirmation before unlocking, then starts RunBatch without awaiting it.
        /// </summary>
        private void AskBatch()
        {
            // Games are processed in alphabetical order
            var targets = games.Where(gm => gm.Type == "normal" && (gm.Progress == null || !gm.Progress.HasUserData
                || gm.Progress.Unlockable > 0)).OrderBy(gm => gm.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (targets.Count == 0)
            {
                Dialog.Show(this, "Nada para liberar",
                    "Todas as conquistas que dá para liberar por aqui já estão desbloqueadas. As que restam são protegidas: só o próprio jogo pode liberar.",
                    false);
                return;
            }
            // known adds up the unlockable counts of synced targets only. unknown counts targets
            // without data, which the message mentions separately.
            int known = targets.Where(t => t.Progress?.HasUserData == true).Sum(t => t.Progress.Unlockable);
            int unknown = targets.Count(t => t.Progress == null || !t.Progress.HasUserData);
            string msg = "Vou abrir " + targets.Count + " jogos, um de cada vez, e liberar todas as conquistas possíveis em cada um.";
            msg += "\n" + (known > 0 ? "Pelo menos " + known + " conquistas devem ser liberadas" : "As conquistas serão liberadas")
                 + (unknown > 0 ? " (e mais as de " + unknown + " jogos que ainda não tem progresso sincronizado)." : ".");
            msg += "\nConquistas protegidas pelo servidor do jogo são puladas. Tudo fica visível no seu perfil da Steam, com a data de hoje, e não há como desfazer em massa.";
            if (Dialog.Ask(this, "Desbloquear tudo em todos os jogos?", msg, "Desbloquear tudo", "Cancelar", Btn.Amber))
                RunBatch(targets, false);
        }

        private List<GameEntry> SyncTargets()
            => games.Where(gm => gm.Type == "normal" && (gm.Progress == null || !gm.Progress.HasUserData))
                    .OrderBy(gm => gm.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        private void StartSync()
        {
            var targets = SyncTargets();
            // With nothing to sync, a toast is shown and no popup opens.
            if (targets.Count == 0) { Say("Todos os jogos já estão sincronizados.", Palette.Success, 2800); return; }
            RunBatch(targets, true);
        }

        private void Open(GameEntry gm)
        {
            int now = Environment.TickCount;
            int prev;
            // Repeat clicks on the same game within 2500 ms are ignored. Subtraction of tick
            // counts stays correct across their wrap-around, because int arithmetic is unchecked
            // by default.
            if (lastLaunch.TryGetValue(gm.Id, out prev) && now - prev < 2500) return;
            lastLaunch[gm.Id] = now;
            try
            {
                Worker.OpenGame(gm.Id);
                Say("Abrindo " + gm.Name + "…", Palette.Accent, 2800);
            }
            catch (Exception ex) { Dialog.Show(this, "Não consegui abrir", ex.Message, true); }
        }

        private void AddById()
        {
            uint id;
            // AppID 0 and non-numeric text are rejected with a toast before asking the catalog.
            if (!uint.TryParse(appIdBox.Text.Trim(), out id) || id == 0)
            { Say("Digite um AppID válido (só números).", Palette.Err, 2800); return; }
            // The input is cleared and focus released only after both checks pass, so a rejected
            // id stays editable.
            if (!catalog.Owns(id))
            { Say("Esse jogo não está na sua conta.", Palette.Err, 2800); return; }
            appIdBox.Text = "";
            ActiveControl = null;
            GameEntry gm = games.FirstOrDefault(x => x.Id == id);
            // An owned id that is not in the list gets a new normal entry with fresh progress,
            // added to games and shown through ApplyView before launching.
            if (gm == null) { gm = catalog.Make(id, "normal"); catalog.RefreshProgress(gm); games.Add(gm); ApplyView(); }
            Open(gm);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Refresh progress in the background when the user comes back (they may have been
            // unlocking achievements inside the game) - but never interrupt a batch.
            if (!loading && batch == null && games.Count > 0 && Environment.TickCount - lastRefresh > 4000)
            {
                // Refreshes at most once per 4 seconds, so quick focus switches do not start
                // overlapping refreshes.
                lastRefresh = Environment.TickCount;
                // The list is copied here, on the UI thread, so the loop doesn't enumerate games
                // while the UI thread adds to it. ApplyView runs back on the UI thread, and a batch
                // started meanwhile waits for this task.
                var list = games.ToList();
                // Storing the task in refreshing is what lets a later RunBatch await it.
                refreshing = Task.Run(() => { foreach (var gm in list) catalog.RefreshProgress(gm); })
                    .ContinueWith(_ => ApplyView(), TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Ctrl+F focuses search. F5 reloads only when no load or batch is in progress, like
            // the reload button.
            if (e.Control && e.KeyCode == Keys.F) { FocusInput(search); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.F5 && !loading && batch == null) Reload();
        }

        // ---------------- helpers ----------------

        private static string N(int v) => v.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));

        /// <summary>
        /// Converts a 0–1 fraction to a whole percent without false extremes. 0.004 gives "&lt;1%",
        /// 0.996 gives "99%" instead of a rounded "100%", and 0.5 gives "50%".
        /// </summary>
        private static string Pct(float f)
        {
            float p = f * 100;
            if (p > 0 && p < 1) return "<1%";
            if (p < 100 && p > 99) return "99%";
            return ((int)Math.Round(p)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Up to two uppercase initials from words split on spaces, colons and hyphens. For
        /// example, "Alpha-Beta: Gamma" gives "AB". Words starting with a symbol are skipped, and
        /// "?" is used when nothing qualifies or the name is null.
        /// </summary>
        private static string Initials(string name)
        {
            string[] words = (name ?? "?").Split(new[] { ' ', ':', '-' }, StringSplitOptions.RemoveEmptyEntries);
            string s = "";
            foreach (string w in words)
            {
                if (!char.IsLetterOrDigit(w[0])) continue;
                s += char.ToUpperInvariant(w[0]);
                if (s.Length == 2) break;
            }
            return s.Length == 0 ? "?" : s;
        }
    }
}
