using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>A card of the content column: a rounded panel with a title, painting its content with T.</summary>
    internal abstract class CardBase : Control
    {
        private string title, titleNote;

        protected CardBase(Theme t)
        {
            T = t;
            Span = 12;
            Edge = Palette.Track;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Palette.Card;
        }

        public Theme T { get; private set; }
        /// <summary>The card's width in columns of 12.</summary>
        public int Span { get; set; }
        public string Title { get { return title; } set { title = value; Invalidate(); } }
        /// <summary>A short note on the right of the title.</summary>
        public string TitleNote { get { return titleNote; } set { titleNote = value; Invalidate(); } }
        protected Color Edge { get; set; }
        protected int Pad { get { return T.S(20); } }
        protected int TitleHeight { get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.Title).Height + T.S(12); } }

        public abstract int MeasureHeight(int width);
        protected abstract void PaintContent(Graphics g);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Palette.Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Ui.Fill(g, BackColor, rc, T.F(8));
            Ui.Stroke(g, Edge, 1f, rc, T.F(8));
            if (!string.IsNullOrEmpty(title))
            {
                int noteW = string.IsNullOrEmpty(titleNote) ? 0 : Ui.Measure(titleNote, T.Small).Width;
                int th = Ui.Measure("Ag", T.Title).Height;
                Ui.TextFit(g, title, T.Title, Palette.Text, Pad, Pad, Width - Pad * 2 - (noteW > 0 ? noteW + T.S(16) : 0));
                if (noteW > 0)
                    Ui.TextAt(g, titleNote, T.Small, Palette.Faint, Width - Pad - noteW, Pad + (th - Ui.Measure("Ag", T.Small).Height) / 2);
            }
            PaintContent(g);
        }
    }

    /// <summary>A one-line notice above the cards, with an optional button.</summary>
    internal sealed class NoticeCard : CardBase
    {
        private Tone tone;
        private string text;
        private FlatButton button;

        public NoticeCard(Theme t) : base(t) { }

        public void Set(Tone tone, string text, string actionText, Action action)
        {
            this.tone = tone; this.text = text;
            BackColor = Palette.Soft(tone);
            Edge = Palette.Blend(Palette.Soft(tone), Palette.Ink(tone), 0.2);
            if (button != null) { button.Dispose(); button = null; }
            if (actionText != null)
            {
                button = new FlatButton(T, actionText, null, ButtonKind.Secondary, null, action);
                Controls.Add(button);
                Place();
            }
            Invalidate();
        }

        private int TextX { get { return Pad + T.S(32); } }
        private int TextW(int width) { return width - TextX - Pad - (button != null ? button.Width + T.S(16) : 0); }

        public override int MeasureHeight(int width)
        {
            return Math.Max(Ui.WrappedHeight(text, T.Body, TextW(width)), button != null ? button.Height : T.S(22)) + T.S(14) * 2;
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Place(); }

        private void Place()
        {
            if (button != null) button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g)
        {
            int h = Ui.WrappedHeight(text, T.Body, TextW(Width)), m = T.S(22);
            Ui.Mark(g, T, tone, "\uE946", false, new Rectangle(Pad, (Height - m) / 2, m, m));
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextX, (Height - h) / 2, TextW(Width), h));
        }
    }

    /// <summary>One figure: a big value, its unit and a caption, in the tone's colour. Four share a row.</summary>
    internal sealed class StatCard : CardBase
    {
        private string value, unit, caption;
        private Tone tone;

        public StatCard(Theme t, string title) : base(t) { Title = title; Span = 3; }

        public void Set(string value, string unit, string caption, Tone tone)
        {
            this.value = value; this.unit = unit; this.caption = caption; this.tone = tone;
            Invalidate();
        }

        private int BigH { get { return Ui.Measure("0", T.Big).Height; } }

        public override int MeasureHeight(int width)
        {
            return Pad + TitleHeight + BigH + T.S(4) + Ui.WrappedHeight(caption, T.Small, width - Pad * 2) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int y = Pad + TitleHeight;
            Ui.TextAt(g, value, T.Big, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone), Pad, y);
            if (unit != null)
            {
                int uh = Ui.Measure(unit, T.Body).Height;
                Ui.TextAt(g, unit, T.Body, Palette.Muted, Pad + Ui.Measure(value, T.Big).Width + T.S(4), y + BigH - uh - T.S(6));
            }
            y += BigH + T.S(4);
            Ui.Wrapped(g, caption, T.Small, Palette.Muted, new Rectangle(Pad, y, Width - Pad * 2, Ui.WrappedHeight(caption, T.Small, Width - Pad * 2)));
        }
    }

    /// <summary>One entry of an ItemsCard; its action shows as a button under the detail.</summary>
    internal sealed class Item
    {
        public Item(Tone tone, string title, string detail)
        {
            Tone = tone; Title = title; Detail = detail; ActionKind = ButtonKind.Secondary;
        }

        public Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; set; }
        public string Glyph { get; set; }
        /// <summary>Text on the right of the title.</summary>
        public string Value { get; set; }
        /// <summary>Marks an item whose task is under way.</summary>
        public bool Running { get; set; }
        public ButtonKind ActionKind { get; set; }
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }

        public Item WithAction(string text, string glyph, Action action)
        {
            ActionText = text; ActionGlyph = glyph; Action = action;
            return this;
        }
    }

    /// <summary>A titled list of items, each with a tone mark, a title, a value, a detail and an action button.</summary>
    internal class ItemsCard : CardBase
    {
        private readonly List<Item> items = new List<Item>();
        // One per item, null for items without an action.
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>Shown when there are no items.</summary>
        public string EmptyText { get; set; }

        public void SetItems(IEnumerable<Item> list)
        {
            foreach (FlatButton b in buttons) if (b != null) b.Dispose();
            buttons.Clear();
            items.Clear();
            items.AddRange(list);
            foreach (Item it in items)
            {
                FlatButton b = null;
                if (it.ActionText != null)
                {
                    b = new FlatButton(T, it.ActionText, it.ActionGlyph, it.ActionKind, null, it.Action);
                    Controls.Add(b);
                }
                buttons.Add(b);
            }
            Walk(Width, null, true);
            Invalidate();
        }

        public override int MeasureHeight(int width) { return Walk(width, null, false); }
        protected override void PaintContent(Graphics g) { Walk(Width, g, false); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); Walk(Width, null, true); }

        /// <summary>Measures, paints (g not null) or places the buttons (place) by one walk, so all three agree.</summary>
        private int Walk(int width, Graphics g, bool place)
        {
            int y = Pad + TitleHeight;
            if (items.Count == 0)
            {
                int eh = Math.Max(Ui.WrappedHeight(EmptyText, T.Body, width - Pad * 2), Ui.Measure("Ag", T.Body).Height);
                if (g != null) Ui.Wrapped(g, EmptyText, T.Body, Palette.Muted, new Rectangle(Pad, y, width - Pad * 2, eh));
                return y + eh + Pad;
            }
            int m = T.S(30), tx = Pad + m + T.S(14), tw = width - Pad - tx;
            int lineH = Ui.Measure("Ag", T.BodyBold).Height;
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                if (i > 0)
                {
                    y += T.S(12);
                    if (g != null) using (var pen = new Pen(Palette.Track, 1f)) g.DrawLine(pen, tx, y, width - Pad, y);
                    y += T.S(12);
                }
                // The mark is centred on the title line.
                int top = y, markY = y + (lineH - m) / 2;
                int vw = string.IsNullOrEmpty(it.Value) ? 0 : Ui.Measure(it.Value, T.BodyBold).Width;
                if (g != null)
                {
                    Ui.Mark(g, T, it.Tone, it.Glyph, it.Running, new Rectangle(Pad, markY, m, m));
                    Ui.TextFit(g, it.Title, T.BodyBold, Palette.Text, tx, y, tw - (vw > 0 ? vw + T.S(12) : 0));
                    if (vw > 0)
                        Ui.TextAt(g, it.Value, T.BodyBold, it.Tone == Tone.Neutral || it.Tone == Tone.Info ? Palette.Text : Palette.Ink(it.Tone), width - Pad - vw, y);
                }
                y += lineH;
                if (!string.IsNullOrEmpty(it.Detail))
                {
                    int dh = Ui.WrappedHeight(it.Detail, T.Small, tw);
                    y += T.S(2);
                    if (g != null) Ui.Wrapped(g, it.Detail, T.Small, Palette.Muted, new Rectangle(tx, y, tw, dh));
                    y += dh;
                }
                FlatButton b = buttons[i];
                if (b != null)
                {
                    y += T.S(10);
                    if (place) b.Location = new Point(tx, y);
                    y += b.Height;
                }
                y = Math.Max(y, markY + m);
            }
            return y + Pad;
        }
    }

    /// <summary>A message in place of the cards (an error, an empty PC, the busy screen), with action buttons.</summary>
    internal sealed class MessageCard : CardBase
    {
        private Tone tone;
        private string heading, text;
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public MessageCard(Theme t) : base(t) { }

        /// <summary>Draws the mark as a running ring (the busy screen).</summary>
        public bool Busy { get; set; }

        public void Set(Tone tone, string title, string text)
        {
            this.tone = tone; heading = title; this.text = text;
            Invalidate();
        }

        public MessageCard AddAction(string text, ButtonKind kind, string glyph, Action action)
        {
            var b = new FlatButton(T, text, glyph, kind, null, action);
            buttons.Add(b);
            Controls.Add(b);
            Walk(Width, null, true);
            return this;
        }

        public override int MeasureHeight(int width) { return Walk(width, null, false); }
        protected override void PaintContent(Graphics g) { Walk(Width, g, false); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); Walk(Width, null, true); }

        private int Walk(int width, Graphics g, bool place)
        {
            int m = T.S(44), x = Pad + m + T.S(18), w = width - Pad - x, y = Pad;
            if (g != null)
            {
                Ui.Mark(g, T, tone, null, Busy, new Rectangle(Pad, Pad, m, m));
                Ui.TextFit(g, heading, T.Heading, Palette.Text, x, y, w);
            }
            y += Ui.Measure("Ag", T.Heading).Height + T.S(4);
            int th = Ui.WrappedHeight(text, T.Body, w);
            if (g != null) Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(x, y, w, th));
            y += th;
            if (buttons.Count > 0)
            {
                y += T.S(16);
                int bx = x;
                foreach (FlatButton b in buttons)
                {
                    if (place) b.Location = new Point(bx, y);
                    bx += b.Width + T.S(8);
                }
                y += buttons[0].Height;
            }
            return Math.Max(y, Pad + m) + Pad;
        }
    }

    /// <summary>Rows of a label and a value, the value in a tone's colour when it reports a problem.</summary>
    internal sealed class KeyValueCard : CardBase
    {
        private readonly List<Tuple<string, string, Tone>> rows = new List<Tuple<string, string, Tone>>();

        public KeyValueCard(Theme t, string title) : base(t) { Title = title; }

        public void Clear() { rows.Clear(); Invalidate(); }
        public void Add(string label, string value) { Add(label, value, Tone.Neutral); }

        public void Add(string label, string value, Tone tone)
        {
            rows.Add(Tuple.Create(label, value, tone));
            Invalidate();
        }

        public override int MeasureHeight(int width) { return Walk(width, null); }
        protected override void PaintContent(Graphics g) { Walk(Width, g); }

        private int Walk(int width, Graphics g)
        {
            int lw = T.S(180), vx = Pad + lw, vw = width - Pad - vx, y = Pad + TitleHeight;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0)
                {
                    y += T.S(8);
                    if (g != null) using (var pen = new Pen(Palette.Track, 1f)) g.DrawLine(pen, Pad, y, width - Pad, y);
                    y += T.S(8);
                }
                string value = rows[i].Item2;
                Tone tone = rows[i].Item3;
                int h = Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(value, T.Body, vw));
                if (g != null)
                {
                    Ui.TextFit(g, rows[i].Item1, T.Body, Palette.Muted, Pad, y, lw - T.S(12));
                    Ui.Wrapped(g, value, T.Body, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone), new Rectangle(vx, y, vw, h));
                }
                y += h;
            }
            return y + Pad;
        }
    }

    /// <summary>The kit's card under every program: a way to the maker's other tools on the site.</summary>
    internal sealed class ToolsCard : ItemsCard
    {
        public ToolsCard(Theme t, IWin32Window owner) : base(t, "More tools")
        {
            var it = new Item(Tone.Info, "Other tools from the maker of this app", "lanmelio.com lists the maker's other programs for checking and explaining the hardware of a PC.");
            it.Glyph = "\uE71D";
            it.WithAction("See all tools", "\uE774", delegate { Links.Open(owner, SiteLinks.Go("tools", null)); });
            SetItems(new[] { it });
        }
    }
}
