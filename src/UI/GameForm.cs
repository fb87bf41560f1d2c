/*
 * Edits one game's achievements and stats, which the GameSession holds along with every Steam
 * call, while the form keeps only view state (tab, filter, sort, search text) and the lists
 * derived from it. Search edits, filter or sort clicks and the session's Changed event all run
 * Rebuild, which recomputes rows and statRows and then repaints. Render draws the scrolling
 * content first and then header, toolbar and footer, and the zone ids those painters register come
 * back to OnZoneClick by prefix or name. Clicks and stat edits change values only locally; Save
 * sends them through session.Store and then calls Refresh. A 100 ms timer pumps Steam client
 * callbacks and session.Poll until the form actually closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CaldeVio.Core;
using SAM.Game.Stats;

namespace CaldeVio.UI
{
    /// <summary>
    /// Editor de um jogo: conquistas (clique para desbloquear/bloquear) e estatísticas.
    /// </summary>
    internal class GameForm : NorrivoWindow
    {
        /// <summary>
        /// Source of all data and Steam operations; the form reads Achievements, Stats, Pending and
        /// Loading from it on every paint.
        /// </summary>
        private readonly GameSession session;

        /// <summary>
        /// "ach" or "stats"; OnZoneClick sets it from the part of a "tab:" id after the prefix.
        /// </summary>
        private string tab = "ach";
        /// <summary>
        /// A key from Rebuild's switch; any other value, such as the initial "all", applies no
        /// filter.
        /// </summary>
        private string filter = "all";
        /// <summary>
        /// "default" keeps the session's order; the sort button cycles through the other keys.
        /// </summary>
        private string sort = "default";

        /// <summary>
        /// One search box serves both tabs, and its text filters achievements and stats at the same
        /// time.
        /// </summary>
        private readonly TextBox search;

        /// <summary>
        /// Snapshots produced by Rebuild; painting reads only these, so they stay stale until
        /// Rebuild runs again.
        /// </summary>
        private List<Achievement> rows = new List<Achievement>();
        private List<StatInfo> statRows = new List<StatInfo>();

        /// <summary>
        /// The stat open in the inline editor, compared by reference in PaintStats; null while no
        /// edit is open.
        /// </summary>
        private StatInfo editing;
        /// <summary>
        /// A single real TextBox laid over the painted value box of the stat being edited,
        /// repositioned on every paint.
        /// </summary>
        private readonly TextBox editBox;

        /// <summary>
        /// Logical units. The scrolling area is the window height minus the title, header (156),
        /// toolbar (56) and footer (62).
        /// </summary>
        private const float Pad = 20f, HeaderH = 156f, ToolbarH = 56f, FooterH = 62f;
        /// <summary>
        /// Achievement rows are 74 tall with an 8 gap, so each row occupies 82 units.
        /// </summary>
        private const float RowH = 74f;

        /// <summary>
        /// Runs from construction until OnFormClosing lets the close go ahead.
        /// </summary>
        private readonly Timer callbacks = new Timer { Interval = 100 };
        /// <summary>
        /// Every number and date shown or parsed uses pt-BR, so 1.5 is displayed and typed as
        /// "1,5".
        /// </summary>
        private static readonly CultureInfo BR = CultureInfo.GetCultureInfo("pt-BR");

        public GameForm(GameSession session)
        {
            this.session = session;
            Text = session.Name + " · Trofix";
            SetLogicalSize(1100, 780);
            SetLogicalMin(860, 560);

            search = MakeInput(80);
            // Any change in the text rebuilds both lists and jumps to the top, so a shorter result
            // never leaves the view scrolled past its end.
            search.TextChanged += delegate { Rebuild(); ScrollTo(0, false); };
            search.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Clearing the text fires TextChanged, which rebuilds the lists without a filter.
                if (e.KeyCode == Keys.Escape) { search.Text = ""; e.SuppressKeyPress = true; }
            };

            editBox = MakeInput(24);
            editBox.Visible = false;
            editBox.TextAlign = HorizontalAlignment.Right;
            editBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Enter commits and Escape cancels; SuppressKeyPress keeps the key from reaching
                // the box as input.
                if (e.KeyCode == Keys.Return) { CommitEdit(); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { CancelEdit(); e.SuppressKeyPress = true; }
            };
            // Leaving the box also commits, so clicking elsewhere keeps the typed value.
            // CommitEdit and CancelEdit clear editing first, so a LostFocus raised while they run
            // returns early.
            editBox.LostFocus += delegate { CommitEdit(); };

            // Keeps the visible lists in step with reloads, saves and bulk marks done in the
            // session.
            session.Changed += delegate { Rebuild(); };

            // Each tick lets the Steam client run its queued callbacks and then lets the session
            // poll for results.
            callbacks.Tick += delegate { session.Client.RunCallbacks(false); session.Poll(); };
            callbacks.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Clearing the active control keeps the search box from taking focus when the window
            // opens; loading starts only after the window is shown.
            ActiveControl = null;
            session.Refresh();
        }

        /// <summary>
        /// A UI só precisa animar enquanto há carregamento em andamento.
        /// </summary>
        protected override bool Animating
        {
            // Loading is the only state that keeps repaints running, which is what the spinner in
            // Render depends on.
            get { return session.Loading; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only unsaved changes trigger the question; cancelling returns before the timer is
            // stopped, so the form keeps polling.
            if (session.Pending > 0)
            {
                bool discard = Dialog.Ask(this,
                    "Sair sem salvar?",
                    "Você tem " + session.Pending + " alterações que ainda não foram para a Steam. " +
                    "Se sair agora, elas serão descartadas.",
                    "Sair sem salvar", "Continuar aqui", Btn.Danger);
                if (!discard) { e.Cancel = true; return; }
            }
            callbacks.Stop();
            base.OnFormClosing(e);
        }

        // --- listas visíveis ------------------------------------------------

        private void Rebuild()
        {
            // Order of work: filter by state, then by search text, then sort, all starting from
            // the session's order.
            string q = search.Text.Trim();

            IEnumerable<Achievement> ach = session.Achievements;
            switch (filter)
            {
                // These keys match the filter segment keys painted in the toolbar.
                case "locked":     ach = ach.Where(a => !a.Achieved); break;
                case "unlocked":   ach = ach.Where(a => a.Achieved); break;
                case "free":       ach = ach.Where(a => !a.Blocked); break;
                case "protected":  ach = ach.Where(a => a.Blocked); break;
                case "pending":    ach = ach.Where(a => a.Dirty); break;
            }
            // Name and description match case-insensitively in the current culture, and the id
            // matches ordinally; a null description counts as empty.
            if (q.Length > 0)
                ach = ach.Where(a => a.Def.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                     (a.Def.Description ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                     a.Def.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            // OrderBy is stable, so ties keep the game's order. For "rare", a negative Percent (no
            // data) becomes 999 so it sinks: 0.4, -1, 12 sorts as 0.4, 12, -1.
            switch (sort)
            {
                case "name":   ach = ach.OrderBy(a => a.Def.Name, StringComparer.CurrentCultureIgnoreCase); break;
                case "rare":   ach = ach.OrderBy(a => a.Percent < 0 ? 999 : a.Percent); break;
                case "common": ach = ach.OrderByDescending(a => a.Percent); break;
                // A null unlock time becomes DateTime.MinValue, so achievements that were never
                // unlocked go last.
                case "date":   ach = ach.OrderByDescending(a => a.UnlockTime ?? DateTime.MinValue); break;
            }
            // Materialized once here so painting doesn't run the query on every frame.
            rows = ach.ToList();

            // Stats ignore filter and sort; only the search text narrows them.
            IEnumerable<StatInfo> st = session.Stats;
            if (q.Length > 0)
                st = st.Where(s => (s.DisplayName ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                   s.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            statRows = st.ToList();

            Invalidate();
        }

        // --- pintura --------------------------------------------------------

        protected override void Render(Graphics g)
        {
            // Content is painted before the header, toolbar and footer so those bands cover any
            // row scrolled under them.
            PaintTitleBar(g, session.Name);

            // Example: with LogicalHeight 780, the viewport is 780 - TitleH - 156 - 56 - 62 tall
            // and starts just below the toolbar.
            Viewport = new RectangleF(0, TitleH + HeaderH + ToolbarH, LogicalWidth, LogicalHeight - TitleH - HeaderH - ToolbarH - FooterH);
            BeginScroll(g);
            float y = Viewport.Y + 14;

            // The spinner replaces the list only on a first load; a reload with data already
            // present keeps showing the old list.
            if (session.Loading && session.Achievements.Count == 0)
            {
                Draw.Spinner(g, LogicalWidth / 2, y + 90, 16, Spin, Palette.Accent);
                Draw.Center(g, "Buscando suas conquistas na Steam…", Fonts.SansRegular(13), Palette.Sub,
                    new RectangleF(0, y + 120, LogicalWidth, 20));
                y += 200;
            }
            else if (session.Error != null)
            {
                y = PaintError(g, y);
            }
            else if (tab == "ach")
            {
                y = PaintAchievements(g, y);
            }
            else
            {
                y = PaintStats(g, y);
            }

            // The content height passed in is the distance from the viewport top to the last y
            // painted, plus one Pad of bottom margin.
            EndScroll(g, y - Viewport.Y + Pad);

            PaintHeader(g);
            PaintToolbar(g);
            PaintFooter(g);
        }

        /// <summary>
        /// Draws the cover, name, AppID, progress bar with pending unlocks and summary chips, plus
        /// the bulk-unlock button.
        /// </summary>
        private void PaintHeader(Graphics g)
        {
            float y = TitleH, w = LogicalWidth;
            using (var b = new SolidBrush(Palette.HeaderBg))
                g.FillRectangle(b, 0, y, w, HeaderH);

            // capa
            var capR = new RectangleF(Pad, y + 18, 258, 120);
            // The cache gets a key and two URLs; while it returns null, a placeholder card with a
            // trophy is drawn instead.
            var capa = ImageCache.Get("header:" + session.AppId,
                "https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/" + session.AppId + "/header.jpg",
                "https://cdn.akamai.steamstatic.com/steam/apps/" + session.AppId + "/header.jpg");

            if (capa != null) Draw.Image(g, capa, capR, 10f);
            else
            {
                Draw.Card(g, capR, 10f, Palette.CardBg, Palette.Div);
                Draw.Trophy(g, capR.X + capR.Width / 2 - 16, capR.Y + 42, 32, Palette.Faint);
            }

            float left = capR.Right + 24;
            float right = w - Pad;

            int total = session.Total, got = session.Unlocked;
            int free = session.UnlockableLocked;
            // The label shows how many achievements can still be unlocked, or says there are none.
            string smartLabel = free > 0 ? "Desbloquear todas possíveis (" + free + ")"
                                         : "Tudo que dá já está liberado";
            float smartW = ButtonWidth(g, smartLabel, 230);
            // The button also needs an unblocked achievement not yet targeted, so after everything
            // is marked it turns off even though the saved count is unchanged.
            bool anyFree = session.Achievements.Any(a => !a.Blocked && !a.Target);
            Button(g, "unlock-all", smartLabel, right - smartW, y + 22, Btn.Primary, 38, 230,
                free > 0 && anyFree && !session.Loading,
                "Marca todas as conquistas que não são protegidas; depois é só salvar");

            // nome
            Draw.TextClip(g, session.Name, Fonts.SansBold(20), Palette.TextStrong, left, y + 24, right - smartW - left - 16);
            Draw.Text(g, "AppID " + session.AppId, Fonts.MonoRegular(11), Palette.Faint, left, y + 52);

            // progresso
            float px = y + 84;
            float pw = right - left;
            // A game with no achievements gives 0 instead of dividing by zero.
            float frac = total == 0 ? 0 : (float)got / total;

            Draw.Text(g, got + " de " + total + " conquistas", Fonts.SansBold(12.5f), Palette.Text, left, px - 2);
            string pct = Pct(frac);
            float pw2 = Draw.Width(g, pct, Fonts.SansBold(12.5f));
            // The percentage and the bar turn amber only when every achievement is unlocked.
            Draw.Text(g, pct, Fonts.SansBold(12.5f), frac >= 1 ? Palette.AmberHi : Palette.Accent, right - pw2, px - 2);

            var bar = new RectangleF(left, px + 20, pw, 8);
            Draw.Fill(g, bar, 4, Palette.TrackOff);
            // A minimum width of 8 keeps tiny progress visible: 1 of 500 on a 600-wide bar would
            // be only 1.2.
            if (frac > 0)
                Draw.Fill(g, new RectangleF(left, bar.Y, Math.Max(8, pw * frac), 8), 4, frac >= 1 ? Palette.AmberHi : Palette.Accent);

            // marcas já mexidas nesta sessão
            int dirty = session.Achievements.Count(a => a.Dirty && a.Target);
            if (dirty > 0 && total > 0)
            {
                float gx = left + pw * frac;
                Draw.Fill(g, new RectangleF(gx, bar.Y, Math.Max(4, pw * dirty / total), 8), 4, Palette.WithAlpha(Palette.Amber, 200));
            }

            // pílulas de resumo
            float cx = left, cy = px + 38;
            // Each chip advances cx by the value Draw.Chip returns plus an 8 gap, and the chips
            // that follow start there.
            cx += Draw.Chip(g, got + " desbloqueadas", cx, cy, Palette.Success, Palette.WithAlpha(Palette.Success, 24), Palette.WithAlpha(Palette.Success, 80), 20, 10.5f) + 8;
            cx += Draw.Chip(g, free + " dá pra liberar", cx, cy, Palette.Accent, Palette.WithAlpha(Palette.Accent, 22), Palette.WithAlpha(Palette.Accent, 80), 20, 10.5f) + 8;

            // Travadas mesmo marcando como conquistada — o servidor é quem decide.
            int locked = session.Achievements.Count(a => a.IsProtected && !a.Achieved);
            if (locked > 0)
                cx += Draw.Chip(g, locked + " protegidas", cx, cy, Palette.Hex("F3B3AC"), Palette.WithAlpha(Palette.Err, 26), Palette.WithAlpha(Palette.Err, 90), 20, 10.5f) + 8;

            // Protected achievements are excluded so one achievement never shows in both the
            // protected and the DLC chip.
            int needsDlc = session.Achievements.Count(a => a.DlcMissing && !a.IsProtected && !a.Achieved);
            if (needsDlc > 0)
                cx += Draw.Chip(g, needsDlc + " precisam de DLC", cx, cy, Palette.RarRare, Palette.WithAlpha(Palette.RarRare, 24), Palette.WithAlpha(Palette.RarRare, 90), 20, 10.5f) + 8;

            // Shown only after loading finishes without rarity data, and never for a game with no
            // achievements.
            if (!session.PercentagesReady && !session.Loading && total > 0)
                Draw.Text(g, "raridade indisponível", Fonts.SansRegular(11), Palette.Faint, cx + 4, cy + 4);
        }

        /// <summary>
        /// Draws the tab and filter segments on the left, and the search box (plus the sort button
        /// on the achievements tab) on the right.
        /// </summary>
        private void PaintToolbar(Graphics g)
        {
            float y = TitleH + HeaderH, w = LogicalWidth;
            using (var b = new SolidBrush(Palette.WinBg)) g.FillRectangle(b, 0, y, w, ToolbarH);
            using (var pen = new Pen(Palette.Div))
            {
                // Half-pixel offsets keep the 1-pixel divider lines sharp.
                g.DrawLine(pen, 0, y + 0.5f, w, y + 0.5f);
                g.DrawLine(pen, 0, y + ToolbarH - 0.5f, w, y + ToolbarH - 0.5f);
            }

            float x = Pad;
            float cy = y + 13;

            // abas + filtros (lado esquerdo)
            x += Segmented(g, "tab", new[] { "ach", "stats" },
                new[] { "Conquistas " + session.Total, "Estatísticas " + session.Stats.Count },
                tab, x, cy, 30) + 14;

            if (tab == "ach")
            {
                x += Segmented(g, "filter",
                    new[] { "all", "locked", "unlocked", "free", "protected", "pending" },
                    new[] { "Todas", "Bloqueadas", "Desbloqueadas", "Liberáveis", "Protegidas/DLC", "Alteradas" },
                    filter, x, cy, 30) + 14;
            }

            // busca + ordenação (lado direito)
            float right = w - Pad;
            // The search width is the space left after the segments, minus 118 reserved for the
            // sort button, held between 150 and 260. Example: w 1100, x 700 gives 262, which
            // becomes 260.
            float sw = Math.Max(150f, Math.Min(260f, w - Pad - x - (tab == "ach" ? 118 : 0)));
            if (tab == "ach")
            {
                string sortTxt = SortLabel();
                float bw = ButtonWidth(g, sortTxt, 104);
                Button(g, "sort", sortTxt, right - bw, cy, Btn.Secondary, 30, 104, true, "Trocar ordenação");
                // The search box sits 10 units to the left of the sort button.
                InputBox(g, search, new RectangleF(right - bw - 10 - sw, cy, sw, 30), "Buscar conquista", true);
            }
            else
            {
                InputBox(g, search, new RectangleF(right - sw, cy, sw, 30), "Buscar estatística", true);
            }
        }

        /// <summary>
        /// Labels for the sort button; "default" and any unknown key show the game's own order.
        /// </summary>
        private string SortLabel()
        {
            switch (sort)
            {
                case "name": return "A–Z";
                case "rare": return "Mais raras";
                case "common": return "Mais comuns";
                case "date": return "Mais recentes";
                default: return "Ordem do jogo";
            }
        }

        /// <summary>
        /// Two modes: with pending changes, a summary plus save and discard; otherwise a hint plus
        /// reset, lock-all and reload. Buttons are laid out right to left, each offset by the
        /// widths of the ones to its right.
        /// </summary>
        private void PaintFooter(Graphics g)
        {
            float y = LogicalHeight - FooterH, w = LogicalWidth;
            // Pending is the session's total count of changes; the parts below break it down.
            int dirty = session.Pending;

            using (var b = new SolidBrush(dirty > 0 ? Palette.Hex("1F1B14") : Palette.HeaderBg))
                g.FillRectangle(b, 0, y, w, FooterH);
            using (var pen = new Pen(dirty > 0 ? Palette.WithAlpha(Palette.Amber, 120) : Palette.Div))
                g.DrawLine(pen, 0, y + 0.5f, w, y + 0.5f);

            float cy = y + 14;

            if (dirty > 0)
            {
                // Achievement changes are counted by direction from Dirty and Target; stat changes
                // come from the session's own count.
                int make = session.Achievements.Count(a => a.Dirty && a.Target);
                int undo = session.Achievements.Count(a => a.Dirty && !a.Target);
                int statFix = session.PendingStats;

                var parts = new List<string>();
                if (make > 0) parts.Add(make + " para desbloquear");
                if (undo > 0) parts.Add(undo + " para bloquear");
                // Singular or plural depending on the count.
                if (statFix > 0) parts.Add(statFix + (statFix == 1 ? " estatística" : " estatísticas"));

                using (var warn = new SolidBrush(Palette.AmberHi))
                    g.FillEllipse(warn, Pad, cy + 12, 8, 8);
                Draw.Text(g, dirty + (dirty == 1 ? " alteração pendente" : " alterações pendentes"), Fonts.SansBold(13), Palette.AmberLabel, Pad + 18, cy + 4);
                Draw.Text(g, string.Join(" · ", parts), Fonts.SansRegular(11.5f), Palette.Muted, Pad + 18, cy + 22);

                float sw = ButtonWidth(g, "Salvar na Steam", 150);
                Button(g, "save", "Salvar na Steam", w - Pad - sw, cy, Btn.Primary, 34, 150);

                float dw = ButtonWidth(g, "Descartar", 0);
                Button(g, "discard", "Descartar", w - Pad - sw - 10 - dw, cy, Btn.Secondary, 34);
            }
            else
            {
                Draw.Text(g, tab == "ach"
                    ? "Clique numa conquista para marcar ou desmarcar. Nada vai para a Steam até você salvar."
                    : "Clique no valor para editar. Estatísticas protegidas só o jogo altera.",
                    Fonts.SansRegular(11.5f), Palette.Muted, Pad, cy + 11);

                float rw = ButtonWidth(g, "Zerar tudo…", 0);
                Button(g, "reset", "Zerar tudo…", w - Pad - rw, cy, Btn.Danger, 34, 0,
                    !session.Loading && session.Error == null, "Apaga estatísticas (e opcionalmente conquistas) deste jogo");

                float lw = ButtonWidth(g, "Bloquear todas", 0);
                Button(g, "lock-all", "Bloquear todas", w - Pad - rw - 10 - lw, cy, Btn.Ghost, 34, 0,
                    tab == "ach" && session.Achievements.Any(a => !a.Blocked && a.Target));

                float rfw = ButtonWidth(g, "Recarregar", 0);
                // This button's x subtracts the reset and lock-all widths plus their gaps, so it
                // sits left of both.
                Button(g, "reload", "Recarregar", w - Pad - rw - 10 - lw - 6 - rfw, cy, Btn.Ghost, 34, 0, !session.Loading);
            }
        }

        // --- conteúdo -------------------------------------------------------

        private float PaintError(Graphics g, float y)
        {
            var r = new RectangleF(Pad, y + 10, LogicalWidth - Pad * 2, 150);
            Draw.Card(g, r, 12, Palette.WithAlpha(Palette.Err, 14), Palette.WithAlpha(Palette.Err, 90));
            Draw.Text(g, "Não foi possível carregar as conquistas", Fonts.SansBold(15), Palette.Hex("F3B3AC"), r.X + 22, r.Y + 22);
            Draw.Wrap(g, session.Error, Fonts.SansRegular(12.5f), Palette.ToastText, r.X + 22, r.Y + 52, r.Width - 44, 2, 19);
            Draw.Wrap(g,
                "Se o jogo é da Biblioteca Compartilhada, ele pode estar bloqueado enquanto " +
                "o dono estiver jogando.",
                Fonts.SansRegular(11.5f), Palette.Muted, r.X + 22, r.Y + 96, r.Width - 44, 2, 18);
            return r.Bottom + 10;
        }

        /// <summary>
        /// Only rows inside the viewport are painted, but the returned y always counts every row,
        /// so the scroll height stays right: 100 rows give 8200 units.
        /// </summary>
        private float PaintAchievements(Graphics g, float y)
        {
            // Separate messages for a game without achievements and for a filter or search that
            // matches nothing.
            if (rows.Count == 0)
            {
                Draw.Center(g, session.Total == 0 ? "Este jogo não tem conquistas." : "Nenhuma conquista com esse filtro.",
                    Fonts.SansRegular(13), Palette.Sub, new RectangleF(0, y + 40, LogicalWidth, 20));
                return y + 100;
            }

            float x = Pad;
            float w = LogicalWidth - Pad * 2 - 6;

            for (int i = 0; i < rows.Count; i++)
            {
                float top = y + i * (RowH + 8);
                if (!InView(top, RowH)) continue;
                PaintRow(g, rows[i], new RectangleF(x, top, w, RowH));
            }
            return y + rows.Count * (RowH + 8);
        }

        /// <summary>
        /// Paints one achievement card. The toggle shows Target, the state a save will write, and
        /// not the state Steam already holds.
        /// </summary>
        private void PaintRow(Graphics g, Achievement a, RectangleF r)
        {
            string id = "ach:" + a.Def.Id;

            // DLC applies only when the achievement isn't protected, so the two cases never
            // overlap in the lock badge or meta text.
            bool needsDlc = a.DlcMissing && !a.IsProtected;   // precisa de DLC, não do servidor
            bool blocked = a.Blocked;                          // não pode ser liberado em hipótese alguma

            // Every row gets a hit zone, blocked ones too, so their tooltip appears and a click
            // can explain the refusal.
            Hit(r, id, a.IsProtected ? "Protegida: só o servidor do jogo pode alterar"
                      : needsDlc ? "Requer a DLC \"" + a.Def.DlcName + "\", que não está na sua conta" : null);

            bool hover = IsHover(id);
            bool want = a.Target;

            // Amber for pending changes wins over hover, and blocked rows get no hover highlight.
            Color bg = a.Dirty ? Palette.WithAlpha(Palette.Amber, 16) : hover && !blocked ? Palette.CardHover : Palette.CardBg;
            Color border = a.Dirty ? Palette.WithAlpha(Palette.Amber, 120) : hover && !blocked ? Palette.ToastBorder : Palette.Div;
            Draw.Card(g, r, 10, bg, border);
            if (a.Dirty)
            {
                // faixa de quem foi alterado nesta sessão
                using (var path = Draw.Round(r, 10))
                {
                    // The clip is saved and restored so the 3-wide stripe follows the rounded
                    // corners; without the restore, later drawing would stay clipped to this card.
                    Region keep = g.Clip;
                    g.SetClip(path, CombineMode.Intersect);
                    using (var stripe = new SolidBrush(Palette.Amber))
                        g.FillRectangle(stripe, r.X, r.Y, 3, r.Height);
                    g.Clip = keep;
                }
            }

            var ico = new RectangleF(r.X + 12, r.Y + 11, 52, 52);
            // A targeted achievement uses its normal icon; otherwise the locked icon, or the
            // normal one when no locked icon exists.
            string iconFile = want ? a.Def.IconNormal : (string.IsNullOrEmpty(a.Def.IconLocked) ? a.Def.IconNormal : a.Def.IconLocked);

            Image art = null;
            // The icon URL is also used as its cache key.
            if (!string.IsNullOrEmpty(iconFile))
                art = ImageCache.Get(IconUrl(iconFile), IconUrl(iconFile));

            if (art != null)
            {
                // When the normal icon stands in for a missing locked icon, it is drawn grayed so
                // the locked look remains.
                if (!want && string.IsNullOrEmpty(a.Def.IconLocked))
                    Draw.ImageGray(g, art, ico, 8f, 0.7f);
                else
                    Draw.Image(g, art, ico, 8f);
            }
            else
            {
                Draw.Card(g, ico, 8, Palette.HeaderBg, Palette.Div);
                Draw.Trophy(g, ico.X + 14, ico.Y + 16, 24, want ? Palette.AmberHi : Palette.Faint);
            }

            if (blocked)
            {
                // cadeado com o motivo: dono da trava vs. DLC que o jogador não tem
                var lockR = new RectangleF(ico.Right - 18, ico.Bottom - 18, 22, 22);
                // DLC locks use the rarity blue, protected ones a red tone.
                if (needsDlc)
                {
                    Draw.Card(g, lockR, 11, Palette.Hex("14202E"), Palette.WithAlpha(Palette.RarRare, 170));
                    Draw.Lock(g, lockR.X + 5, lockR.Y + 5, 12, Palette.RarRare);
                }
                else
                {
                    Draw.Card(g, lockR, 11, Palette.Hex("2A1715"), Palette.WithAlpha(Palette.Err, 160));
                    Draw.Lock(g, lockR.X + 5, lockR.Y + 5, 12, Palette.Hex("F3B3AC"));
                }
            }

            // interruptor do estado que vai valer ao salvar
            var tog = new RectangleF(r.Right - 16 - 42, r.Y + 25, 42, 24);
            // The toggle looks disabled on blocked rows and turns amber on pending ones.
            Draw.Toggle(g, tog, want, blocked, a.Dirty ? Palette.Amber : Palette.Accent);

            // raridade e data ficam à esquerda do interruptor, antes do nome —
            // assim o título nunca briga com eles e tem todo o resto da largura
            float rx = tog.X - 16;
            float metaW = 170;
            float metaRight = rx - metaW;

            // Common achievements get no chip. Below 10% one decimal is shown: 3.47 gives "3,5%"
            // and 42.6 gives "43%".
            Rarity rar = RarityOf.Get(a.Percent);
            if (rar != Rarity.Common)
            {
                string rl = RarityName(rar) + " · " + a.Percent.ToString(a.Percent < 10 ? "0.0" : "0", BR) + "%";
                Color col = RarityColor(rar);
                float rw = Draw.Width(g, rl, Fonts.SansBold(10.5f)) + 16f;
                var chip = new RectangleF(rx - rw, r.Y + 15, rw, 20);
                Draw.Card(g, chip, 10, Palette.WithAlpha(col, 26), Palette.WithAlpha(col, 100));
                Draw.Center(g, rl, Fonts.SansBold(10.5f), col, chip);
            }

            string meta;
            Color metaColor = Palette.Faint;
            // Priority: pending change, missing DLC, protection, unlock date, and finally the
            // plain state.
            if (a.Dirty)
            {
                meta = want ? "será desbloqueada" : "será bloqueada";
                metaColor = Palette.AmberHi;
            }
            else if (needsDlc && !a.Achieved)
            {
                meta = "requer DLC: " + a.Def.DlcName;
                metaColor = Palette.RarRare;
            }
            else if (blocked && !a.Achieved)
            {
                meta = "protegida · só no jogo";
                metaColor = Palette.Hex("E08C83");
            }
            else if (a.Achieved && a.UnlockTime != null)
            {
                meta = a.UnlockTime.Value.ToString("dd/MM/yyyy HH:mm", BR);
            }
            else
            {
                meta = a.Achieved ? "desbloqueada" : "bloqueada";
            }

            float mw = Draw.Width(g, meta, Fonts.SansRegular(11));
            Draw.Text(g, meta, Fonts.SansRegular(11), metaColor, rx - mw, r.Y + 45);

            // texto: o que sobrou entre o ícone e os indicadores
            float tx = ico.Right + 16;
            // The title and description get the width between the icon and metaRight, minus 10.
            float tw = metaRight - tx - 10;
            Draw.TextClip(g, a.Def.Name, Fonts.SansBold(13.5f), want ? Palette.TextStrong : Palette.Text, tx, r.Y + 16, tw);

            string desc = a.Def.Description;
            if (string.IsNullOrEmpty(desc))
                desc = a.Def.IsHidden ? "Conquista secreta" : "Sem descrição";
            Draw.Wrap(g, desc, Fonts.SansRegular(11.5f), Palette.Muted, tx, r.Y + 38, tw, 2, 16);
        }

        private static string IconUrl(string file)
        {
            // The path is built from Program.CurrentAppId, not from session.AppId.
            return "https://cdn.steamstatic.com/steamcommunity/public/images/apps/" + Program.CurrentAppId + "/" + file;
        }

        private static string RarityName(Rarity r)
        {
            // Any value not listed falls back to "Comum".
            switch (r)
            {
                case Rarity.Legendary: return "Lendária";
                case Rarity.Epic: return "Épica";
                case Rarity.Rare: return "Rara";
                case Rarity.Uncommon: return "Incomum";
                default: return "Comum";
            }
        }

        private static Color RarityColor(Rarity r)
        {
            // Same fallback as RarityName: unlisted values use the common color.
            switch (r)
            {
                case Rarity.Legendary: return Palette.RarLegend;
                case Rarity.Epic: return Palette.RarEpic;
                case Rarity.Rare: return Palette.RarRare;
                case Rarity.Uncommon: return Palette.RarUncommon;
                default: return Palette.RarCommon;
            }
        }

        /// <summary>
        /// Stat rows are 52 tall with a stride of 58 and use the same viewport culling as
        /// achievements. They also place the editBox and decide whether it is visible.
        /// </summary>
        private float PaintStats(Graphics g, float y)
        {
            if (statRows.Count == 0)
            {
                Draw.Center(g, session.Stats.Count == 0 ? "Este jogo não expõe estatísticas." : "Nenhuma estatística com essa busca.",
                    Fonts.SansRegular(13), Palette.Sub, new RectangleF(0, y + 40, LogicalWidth, 20));
                // With no rows, the editor can't be placed, so it is hidden.
                editBox.Visible = false;
                return y + 100;
            }

            float x = Pad;
            float w = LogicalWidth - Pad * 2 - 6;
            bool editingVisible = false;

            for (int i = 0; i < statRows.Count; i++)
            {
                float top = y + i * 58;
                if (!InView(top, 52)) continue;

                var s = statRows[i];
                var r = new RectangleF(x, top, w, 52);
                // A stat with bit value 2 set in Permission is treated as protected: no hit zone,
                // a faint value and the "protegida" chip.
                bool locked = (s.Permission & 2) != 0;

                Draw.Card(g, r, 9, s.IsModified ? Palette.WithAlpha(Palette.Amber, 16) : Palette.CardBg, s.IsModified ? Palette.WithAlpha(Palette.Amber, 120) : Palette.Div);

                var box = new RectangleF(r.Right - 14 - 160, r.Y + 10, 160, 32);
                // Name and id are clipped 200 units short of the value box to leave room for the
                // chips.
                Draw.TextClip(g, string.IsNullOrEmpty(s.DisplayName) ? s.Id : s.DisplayName, Fonts.SansBold(13), Palette.Text, r.X + 16, r.Y + 10, box.X - r.X - 200);
                Draw.TextClip(g, s.Id, Fonts.MonoRegular(10.5f), Palette.Faint, r.X + 16, r.Y + 30, box.X - r.X - 200);

                // selos à esquerda da caixa do valor
                float bx = box.X - 12;
                if (locked)
                {
                    float lw = Draw.Width(g, "protegida", Fonts.SansBold(10)) + 16;
                    bx -= lw;
                    Draw.Chip(g, "protegida", bx, r.Y + 16, Palette.Hex("F3B3AC"), Palette.WithAlpha(Palette.Err, 26), Palette.WithAlpha(Palette.Err, 90), 20, 10);
                    bx -= 6;
                }
                if (s.IsIncrementOnly)
                {
                    float iw = Draw.Width(g, "só aumenta", Fonts.SansBold(10)) + 16;
                    bx -= iw;
                    Draw.Chip(g, "só aumenta", bx, r.Y + 16, Palette.ChipText, Palette.ChipBg, Palette.ChipBorder, 20, 10);
                }

                // valor / caixa de edição
                string sid = "stat:" + s.Id;
                // Only unprotected stats register a zone, so protected ones can never open the
                // editor.
                if (!locked) Hit(box, sid, "Clique para editar");

                bool hover = IsHover(sid);
                // The box border is accent while editing, lighter on hover.
                Draw.Card(g, box, 7, Palette.InputBg, editing == s ? Palette.Accent : (hover ? Palette.ToastBorder : Palette.ChipBorder));

                if (editing == s)
                {
                    editingVisible = true;
                    int eh = editBox.PreferredHeight;
                    // The box is in content coordinates, and the TextBox is a real control in
                    // pixels. Example: box.Y 500 with ScrollY 200 puts it at 300, centered
                    // vertically in the box.
                    float sy = box.Y - ScrollY;
                    Rectangle nb = new Rectangle(ToPixels(box.X + 10), ToPixels(sy + box.Height / 2) - eh / 2, ToPixels(box.Width - Pad), eh);
                    // Bounds are set only when they change, to avoid moving the control on every
                    // frame.
                    if (editBox.Bounds != nb) editBox.Bounds = nb;
                }
                else
                {
                    // The display shows up to 3 decimals; BeginEdit loads up to 6, so the editor
                    // can show more precision than the row.
                    string val = s is FloatStatInfo f ? f.FloatValue.ToString("0.###", BR)
                                                      : Convert.ToString(s.Value, BR);
                    float vw = Draw.Width(g, val, Fonts.MonoRegular(13));
                    Draw.Text(g, val, Fonts.MonoRegular(13), locked ? Palette.Faint : Palette.TextStrong, box.Right - 12 - vw, box.Y + 9);
                }
            }

            // The editor shows only if its row was painted in this pass. Scrolling it out of view
            // hides the box, but the edit stays open.
            if (editingVisible != editBox.Visible) editBox.Visible = editingVisible;
            return y + statRows.Count * 58;
        }

        // --- ações ----------------------------------------------------------

        private void BeginEdit(StatInfo s)
        {
            // Fills, shows, focuses and selects the box so typing replaces the current value right
            // away.
            editing = s;
            editBox.Text = s is FloatStatInfo f ? f.FloatValue.ToString("0.######", BR)
                                         : Convert.ToString(s.Value, BR);
            editBox.Visible = true;
            Invalidate();
            editBox.Focus();
            editBox.SelectAll();
        }

        private void CancelEdit()
        {
            // editing is cleared before focus moves, so the LostFocus raised by clearing
            // ActiveControl finds nothing to commit.
            editing = null;
            editBox.Visible = false;
            ActiveControl = null;
            Invalidate();
        }

        private void CommitEdit()
        {
            // editing is cleared and the box hidden before parsing, so a LostFocus fired during
            // this call returns at the null check.
            var s = editing;
            if (s == null) return;
            editing = null;
            editBox.Visible = false;

            string txt = editBox.Text.Trim();

            if (s is IntStatInfo i)
            {
                int v;
                // Integers are parsed with pt-BR rules. Invalid text only shows an error; the stat
                // keeps its previous value.
                if (int.TryParse(txt, NumberStyles.Integer, BR, out v))
                {
                    // Increment-only stats refuse values below OriginalValue, the value loaded
                    // from Steam, not the last edit.
                    if (i.IsIncrementOnly && v < i.OriginalValue)
                        Say("Essa estatística só pode aumentar.", Palette.Err, 2800);
                    else
                        i.IntValue = v;
                }
                else Say("Valor inválido: use um número inteiro.", Palette.Err, 2800);
            }
            else if (s is FloatStatInfo f)
            {
                float v;
                // pt-BR is tried first, then invariant: "1,5" parses as 1.5 in pt-BR; "1.5" fails
                // there (no AllowThousands) and parses as 1.5 invariantly.
                if (float.TryParse(txt, NumberStyles.Float, BR, out v) ||
                    float.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    if (f.IsIncrementOnly && v < f.OriginalValue)
                        Say("Essa estatística só pode aumentar.", Palette.Err, 2800);
                    else
                        f.FloatValue = v;
                }
                else Say("Valor inválido.", Palette.Err, 2800);
            }

            // A stat that is neither int nor float is left unchanged and only closes the editor.
            ActiveControl = null;
            Invalidate();
        }

        /// <summary>
        /// Dispatches clicked zones first by prefix (ach:, stat:, tab:, filter:) and then by the
        /// button names used in the painters.
        /// </summary>
        protected override void OnZoneClick(string id, MouseButtons button)
        {
            if (id.StartsWith("ach:"))
            {
                // The id is rebuilt per achievement and compared, the same way PaintRow built it.
                Achievement a = session.Achievements.FirstOrDefault(x => "ach:" + x.Def.Id == id);
                if (a == null) return;

                // Protected is checked before DLC, so an achievement that is both gets the
                // protection message.
                if (a.IsProtected)
                {
                    Say("“" + a.Def.Name + "” é protegida: só o servidor do jogo pode alterar.", Palette.Err, 3600);
                    return;
                }
                if (a.DlcMissing)
                {
                    Say("“" + a.Def.Name + "” precisa da DLC “" + a.Def.DlcName + "”, que não está na sua conta.", Palette.RarRare, 4200);
                    return;
                }

                // Only Target flips here; nothing is written to Steam until Save.
                a.Target = !a.Target;
                Invalidate();
                return;
            }

            if (id.StartsWith("stat:"))
            {
                StatInfo s = session.Stats.FirstOrDefault(x => "stat:" + x.Id == id);
                if (s != null) BeginEdit(s);
                return;
            }

            if (id.StartsWith("tab:"))
            {
                // An open stat edit is committed before switching tabs, so its value isn't lost
                // with the hidden box.
                CommitEdit();
                tab = id.Substring(4);
                ScrollTo(0, false);
                Rebuild();
                return;
            }

            if (id.StartsWith("filter:"))
            {
                filter = id.Substring(7);
                ScrollTo(0, false);
                Rebuild();
                return;
            }

            switch (id)
            {
                case "sort":
                    // Cycle: default, rare, common, date, name, then back to default. An unknown
                    // key gives index -1 and restarts at default.
                    string[] order = { "default", "rare", "common", "date", "name" };
                    sort = order[(Array.IndexOf(order, sort) + 1) % order.Length];
                    Rebuild();
                    break;

                case "unlock-all":
                    // Counted before marking, because MarkAllUnlockable changes the Target values
                    // this counts.
                    int made = session.Achievements.Count(a => !a.Blocked && !a.Target);
                    session.MarkAllUnlockable(true);
                    if (tab != "ach") tab = "ach";
                    Say(made + " conquistas marcadas. Clique em “Salvar na Steam” para gravar.", Palette.Accent, 3600);
                    break;

                case "lock-all":
                    session.MarkAllUnlockable(false);
                    Say("Todas marcadas para bloquear. Salve para gravar.", Palette.Amber, 2800);
                    break;

                case "discard":
                    session.Discard();
                    Say("Alterações descartadas.", Palette.Muted, 2800);
                    break;

                case "save":
                    Save();
                    break;

                case "reload":
                    // Confirmation is asked only when there are unsaved changes.
                    if (session.Pending > 0 &&
                        !Dialog.Ask(this, "Recarregar?", "As alterações pendentes serão descartadas.", "Recarregar", "Cancelar", Btn.Amber))
                        return;
                    session.Refresh();
                    break;

                case "reset":
                    ResetAll();
                    break;
            }
        }

        /// <summary>
        /// Confirms a summary of the changes, stores them, reports errors or refusals, and
        /// refreshes from Steam after any outcome except cancel.
        /// </summary>
        private void Save()
        {
            // Commits an open stat edit first so the typed value is included in the save.
            CommitEdit();

            int make = session.Achievements.Count(a => a.Dirty && a.Target);
            int undo = session.Achievements.Count(a => a.Dirty && !a.Target);
            int statFix = session.PendingStats;

            var what = new List<string>();
            if (make > 0) what.Add(make + " conquistas serão desbloqueadas (com a data de hoje).");
            if (undo > 0) what.Add(undo + " conquistas serão bloqueadas de novo.");
            if (statFix > 0) what.Add(statFix + " estatísticas serão alteradas.");
            what.Add("Isso aparece no seu perfil da Steam.");

            if (!Dialog.Ask(this, "Salvar na Steam?", string.Join("\n", what), "Salvar", "Cancelar", Btn.Primary))
                return;

            // Store returns an error message or null, and sets u and st to the counts written.
            string err = session.Store(out int u, out int st);

            if (err != null)
            {
                Dialog.Show(this, "Não deu para salvar", err, true);
                // After a failed save the session reloads from Steam, so the screen shows what
                // Steam actually holds.
                session.Refresh();
                return;
            }

            if (session.Rejected.Count > 0)
            {
                // At most 8 refused names are listed, with an ellipsis when there are more.
                var names = string.Join(", ", session.Rejected.Take(8).Select(x => x.Def.Name));
                Dialog.Show(this, "Algumas foram recusadas",
                    u + " conquistas foram gravadas, mas a Steam recusou " + session.Rejected.Count + ":\n" +
                    names + (session.Rejected.Count > 8 ? "…" : "") +
                    "\nNormalmente são conquistas controladas pelo servidor do jogo, mesmo sem estarem marcadas como protegidas.",
                    false);
            }
            else
            {
                Say("Pronto! " + u + " conquistas e " + st + " estatísticas gravadas na Steam.", Palette.Success, 4000);
            }

            session.Refresh();
        }

        /// <summary>
        /// Needs two confirmations. The first dialog also returns whether achievements should be
        /// reset too, and the second repeats that choice in its text.
        /// </summary>
        private void ResetAll()
        {
            bool withAch;
            if (!Dialog.Ask(this,
                    "Zerar este jogo?",
                    "Todas as estatísticas de " + session.Name + " voltam ao início na Steam. Isso não tem volta.",
                    "Zerar", "Cancelar", Btn.Danger, "Zerar também as conquistas", out withAch))
                return;

            if (!Dialog.Ask(this, "Tem certeza mesmo?",
                    withAch ? "Estatísticas E conquistas serão apagadas." : "As estatísticas serão apagadas (as conquistas ficam).",
                    "Sim, zerar", "Cancelar", Btn.Danger))
                return;

            // session.ResetAll returning false means Steam refused; the form then shows the
            // failure and does not refresh.
            if (!session.ResetAll(withAch)) { Dialog.Show(this, "Falhou", "A Steam recusou zerar este jogo.", true); return; }

            Say("Jogo zerado.", Palette.Amber, 2800);
            session.Refresh();
        }

        // --- teclado --------------------------------------------------------

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Ctrl+F focuses the search box; Ctrl+S saves only when there are pending changes; F5
            // reuses the reload path, confirmation included.
            if (e.Control && e.KeyCode == Keys.F) { FocusInput(search); e.SuppressKeyPress = true; }
            else if (e.Control && e.KeyCode == Keys.S && session.Pending > 0) { Save(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.F5) OnZoneClick("reload", MouseButtons.Left);
        }

        private static string Pct(float f)
        {
            float p = f * 100;
            // Keeps rounding from misleading: 0.4% shows "<1%" instead of "0%", and 199 of 200
            // (99.5%) shows "99%", so "100%" appears only when everything is done.
            if (p > 0 && p < 1) return "<1%";
            if (p < 100 && p > 99) return "99%";
            return ((int)Math.Round(p)).ToString(CultureInfo.InvariantCulture) + "%";
        }
    }
}
