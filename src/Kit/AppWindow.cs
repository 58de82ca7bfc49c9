using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal enum MarkStyle { Usb }

    internal enum ButtonKind { Primary, Secondary }

    /// <summary>The flat, rounded button of the header and the cards.</summary>
    internal sealed class FlatButton : Button
    {
        private readonly Theme t;
        private readonly string glyph;
        private readonly ButtonKind kind;
        private readonly Action action;
        private readonly ToolTip tip;
        private bool hover;

        public FlatButton(Theme t, string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            this.t = t; this.glyph = glyph; this.kind = kind; this.action = action;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            Font = t.Body;
            Cursor = Cursors.Hand;
            Text = text;
            if (tooltip != null) { tip = new ToolTip(); tip.SetToolTip(this, tooltip); }
        }

        private bool HasGlyph { get { return glyph != null && t.Glyph != null; } }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            int w = t.S(28) + Ui.Measure(Text, Font).Width + (HasGlyph ? t.S(24) : 0);
            Size = new Size(w, t.S(34));
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (action == null) return;
            // Run after the click is done: the action may rebuild the card and dispose this button.
            Control top = TopLevelControl;
            if (top != null && top.IsHandleCreated) top.BeginInvoke(action);
            else action();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Palette.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            bool primary = kind == ButtonKind.Primary;
            Color fill = primary ? (hover ? Palette.Blend(Palette.Accent, Color.Black, 0.15) : Palette.Accent)
                                 : (hover ? Palette.GreySoft : Palette.Card);
            Color ink = primary ? Color.White : Palette.Text;
            Ui.Fill(g, fill, rc, t.F(6));
            if (!primary) Ui.Stroke(g, Palette.Border, 1f, rc, t.F(6));
            if (Focused && ShowFocusCues) Ui.Stroke(g, Palette.Sky, t.F(2), RectangleF.Inflate(rc, -t.F(2), -t.F(2)), t.F(5));
            int x = t.S(14);
            if (HasGlyph)
            {
                TextRenderer.DrawText(g, glyph, t.Glyph, new Rectangle(x, 0, t.S(18), Height), ink,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                x += t.S(24);
            }
            var sz = Ui.Measure(Text, Font);
            Ui.TextAt(g, Text, Font, ink, x, (Height - sz.Height) / 2);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && tip != null) tip.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>The window's header: the program's mark, its name, a subtitle and buttons on the right.</summary>
    internal sealed class AppHeader : Control
    {
        private readonly Theme t;
        private readonly MarkStyle mark;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private string subtitle;

        public AppHeader(Theme t, MarkStyle mark)
        {
            this.t = t; this.mark = mark;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Palette.Card;
            Height = t.S(68);
        }

        public string Subtitle { get { return subtitle; } set { subtitle = value; Invalidate(); } }

        public void Add(FlatButton b) { buttons.Add(b); Controls.Add(b); Arrange(); }

        public void Relabel(FlatButton b, string text) { b.Text = text; Arrange(); Invalidate(); }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }

        private int ButtonsLeft()
        {
            int x = Width - t.S(24);
            for (int i = buttons.Count - 1; i >= 0; i--) x -= buttons[i].Width + (i < buttons.Count - 1 ? t.S(8) : 0);
            return x;
        }

        private void Arrange()
        {
            int x = ButtonsLeft();
            foreach (FlatButton b in buttons)
            {
                b.Location = new Point(x, (Height - b.Height) / 2);
                x += b.Width + t.S(8);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int m = t.S(38), my = (Height - m) / 2, x = t.S(24);
            var rc = new RectangleF(x, my, m, m);
            Ui.Fill(g, Palette.Accent, rc, t.F(9));
            if (mark == MarkStyle.Usb) DrawUsb(g, rc);
            int tx = x + m + t.S(14), tw = ButtonsLeft() - t.S(16) - tx;
            int th = Ui.Measure("Ag", t.Heading).Height, sh = Ui.Measure("Ag", t.Small).Height;
            int ty = (Height - th - (subtitle != null ? sh : 0)) / 2;
            Ui.TextFit(g, AppInfo.ProductName, t.Heading, Palette.Text, tx, ty, tw);
            if (subtitle != null) Ui.TextFit(g, subtitle, t.Small, Palette.Muted, tx, ty + th, tw);
            using (var pen = new Pen(Palette.Track, 1f)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }

        /// <summary>The USB trident: a stem with an arrow on top and two branches ending in a dot and a square.</summary>
        private void DrawUsb(Graphics g, RectangleF r)
        {
            float cx = r.X + r.Width / 2, u = r.Width / 16f;
            using (var pen = new Pen(Color.White, Math.Max(1.2f, 1.4f * u)))
            using (var b = new SolidBrush(Color.White))
            {
                g.DrawLine(pen, cx, r.Y + 4 * u, cx, r.Bottom - 4.5f * u);
                g.FillPolygon(b, new[] { new PointF(cx, r.Y + 2.2f * u), new PointF(cx - 1.8f * u, r.Y + 5f * u), new PointF(cx + 1.8f * u, r.Y + 5f * u) });
                g.FillEllipse(b, cx - 1.8f * u, r.Bottom - 5.5f * u, 3.6f * u, 3.6f * u);
                g.DrawLines(pen, new[] { new PointF(cx, r.Y + 10.5f * u), new PointF(cx - 4 * u, r.Y + 8.5f * u), new PointF(cx - 4 * u, r.Y + 6.5f * u) });
                g.FillEllipse(b, cx - 5.3f * u, r.Y + 4.6f * u, 2.6f * u, 2.6f * u);
                g.DrawLines(pen, new[] { new PointF(cx, r.Y + 12f * u), new PointF(cx + 4 * u, r.Y + 10f * u), new PointF(cx + 4 * u, r.Y + 8f * u) });
                g.FillRectangle(b, cx + 2.8f * u, r.Y + 5.8f * u, 2.4f * u, 2.4f * u);
            }
        }
    }

    /// <summary>The kit's main window: a header, and below it a scrolling column of cards.</summary>
    internal class AppWindow : Form
    {
        private const int Columns = 12;
        private readonly Panel content;
        private readonly List<CardBase> shown = new List<CardBase>();
        private MessageCard busyCard;
        private MessageCard messageCard;

        protected AppWindow(MarkStyle mark)
        {
            float dpi;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX;
            T = new Theme(dpi / 96f);
            Text = AppInfo.ProductName;
            Font = T.Body;
            BackColor = Palette.Back;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Palette.Back };
            content.Resize += delegate { Relayout(); };
            Header = new AppHeader(T, mark) { Dock = DockStyle.Top };
            Controls.Add(content);
            Controls.Add(Header);
        }

        public Theme T { get; private set; }
        protected AppHeader Header { get; private set; }
        /// <summary>What the header's privacy button shows.</summary>
        public string PrivacyText { get; set; }

        /// <summary>The window's size at start, in 96-DPI pixels, kept within the screen.</summary>
        public Size InitialSize
        {
            get { return Size; }
            set
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Size = new Size(Math.Min(T.S(value.Width), area.Width), Math.Min(T.S(value.Height), area.Height));
            }
        }

        public void SetSubtitle(string text) { Header.Subtitle = text; }

        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            var b = new FlatButton(T, text, glyph, kind, tooltip, action);
            Header.Add(b);
            return b;
        }

        public void AddStandardButtons(string sitePage)
        {
            AddHeaderButton("Privacy", "\uE72E", ButtonKind.Secondary, "What this app reads and sends",
                delegate { MessageBox.Show(this, PrivacyText, "Privacy · " + AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information); });
            AddHeaderButton("Website", "\uE774", ButtonKind.Secondary, "This app's page on lanmelio.com",
                delegate { Links.Open(this, SiteLinks.Page(sitePage, null)); });
        }

        /// <summary>Shows the cards in order, in rows of 12 columns; each card takes its Span.</summary>
        public void ShowCards(bool scrollTop, params CardBase[] cards)
        {
            int keep = scrollTop ? 0 : -content.AutoScrollPosition.Y;
            content.SuspendLayout();
            foreach (CardBase c in shown)
                if (Array.IndexOf(cards, c) < 0) content.Controls.Remove(c);
            shown.Clear();
            shown.AddRange(cards);
            foreach (CardBase c in cards)
                if (c.Parent != content) content.Controls.Add(c);
            content.AutoScrollPosition = new Point(0, 0);
            Relayout();
            content.ResumeLayout();
            content.AutoScrollPosition = new Point(0, keep);
            // The message card is the kit's own; drop the previous one once it is off screen.
            if (messageCard != null && !shown.Contains(messageCard)) { messageCard.Dispose(); messageCard = null; }
        }

        /// <summary>Lays the shown cards out again, for when one changed its height.</summary>
        public void Relayout()
        {
            int margin = T.S(20), gap = T.S(16);
            // The scroll bar's width is always kept free, so its appearing doesn't change the layout.
            int avail = content.Width - SystemInformation.VerticalScrollBarWidth - margin * 2;
            if (avail < T.S(200)) return;
            int top = margin, off = content.AutoScrollPosition.Y, i = 0;
            while (i < shown.Count)
            {
                int end = i, used = 0;
                while (end < shown.Count && (end == i || used + shown[end].Span <= Columns)) used += shown[end++].Span;
                int h = 0, col = 0;
                var bounds = new List<Rectangle>();
                for (int j = i; j < end; j++)
                {
                    int span = Math.Min(shown[j].Span, Columns);
                    int x0 = margin + (avail + gap) * col / Columns, x1 = margin + (avail + gap) * (col + span) / Columns - gap;
                    col += span;
                    bounds.Add(new Rectangle(x0, top + off, x1 - x0, 0));
                    h = Math.Max(h, shown[j].MeasureHeight(x1 - x0));
                }
                for (int j = i; j < end; j++)
                {
                    Rectangle b = bounds[j - i];
                    shown[j].Bounds = new Rectangle(b.X, b.Y, b.Width, h);
                }
                top += h + gap;
                i = end;
            }
            content.AutoScrollMinSize = new Size(0, top - gap + margin);
        }

        public void ShowBusy(string title, string text)
        {
            if (busyCard == null) busyCard = new MessageCard(T) { Busy = true };
            busyCard.Set(Tone.Info, title, text);
            UseWaitCursor = true;
            ShowCards(true, busyCard);
        }

        public MessageCard ShowMessage(Tone tone, string title, string text)
        {
            var card = new MessageCard(T);
            card.Set(tone, title, text);
            ShowCards(true, card);
            messageCard = card;
            return card;
        }

        /// <summary>The content is in place: end the busy state and lay out what the caller added last.</summary>
        public void ContentReady()
        {
            UseWaitCursor = false;
            Relayout();
        }

        /// <summary>Runs work on a pool thread, then done(result) or failed(error) on the UI thread.</summary>
        public void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                Exception error = null;
                TResult result = default(TResult);
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    if (error == null) BeginInvoke(done, result);
                    else BeginInvoke(failed, error);
                }
                catch (InvalidOperationException) { } // the window was closed meanwhile
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (busyCard != null) busyCard.Dispose();
                if (messageCard != null) messageCard.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
