/*
 * Draws a card that lists each USB controller as a section heading followed by an indented tree of
 * its ports and attached devices, with connector badges, connecting leads, status chips and
 * wrapped notes. Build turns a snapshot into a flat, ordered list of TreeRow values, and AddLevel
 * recursion sets each row's level, last-sibling flag and guide array. SetRows stores that list and
 * repaints. MeasureHeight and PaintContent walk the same rows through RowHeight, so any spacing
 * changed in PaintSection or PaintRow needs the same change in RowHeight or ChipsHeight, or rows
 * will overlap or leave gaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.UsbAnalyzer
{
    /// <summary>The "Ports & devices" card: a tree of USB ports and devices joined by leads.</summary>
    internal sealed class PortTreeCard : CardBase
    {
        /// <summary>
        /// Rows in display order. SetRows replaces them as a whole, and both measuring and painting
        /// read them.
        /// </summary>
        private readonly List<TreeRow> rows = new List<TreeRow>();

        public PortTreeCard(Theme t) : base(t) { Title = "Ports & devices"; }

        /// <summary>
        /// Shown when there are no rows; null falls back to a default message in PaintContent.
        /// </summary>
        public string EmptyText { get; set; }

        public void SetRows(IEnumerable<TreeRow> list)
        {
            // The old rows are cleared before the new ones are added, so the list is replaced
            // rather than appended to; Invalidate then repaints with the new rows.
            rows.Clear(); rows.AddRange(list); Invalidate();
        }


        // ----- Geometry ---------------------------------------------------------
        private int Indent { get { return T.S(46); } }
        private int BadgeW { get { return T.S(36); } }
        private int BadgeH { get { return T.S(24); } }
        /// <summary>
        /// Left edge of the badge, one Indent per tree level; for example, a level-2 row's badge
        /// starts at Pad + 2 × S(46).
        /// </summary>
        private int X0(TreeRow r)     { return Pad + r.Level * Indent; }
        /// <summary>
        /// The text column starts after the badge plus a scaled 14-unit gap.
        /// </summary>
        private int TextX(TreeRow r)  { return X0(r) + BadgeW + T.S(14); }
        /// <summary>
        /// Width reserved at the right edge for the bold value plus a gap; it is zero when there is
        /// no value, so the title can use that space.
        /// </summary>
        private int ValueW(TreeRow r)
        {
            return string.IsNullOrEmpty(r.Value) ? 0
                : Ui.Measure(r.Value, T.BodyBold).Width + T.S(14);
        }
        /// <summary>
        /// Width for the title and sub line, which share the row with the right-aligned value; it
        /// never drops below S(60).
        /// </summary>
        private int TitleW(TreeRow r, int width) { return Math.Max(T.S(60), width - Pad - TextX(r) - ValueW(r)); }
        /// <summary>
        /// Width for chips and detail, which sit below the value and can use the full width to the
        /// right padding.
        /// </summary>
        private int WideW(TreeRow r, int width) { return Math.Max(T.S(60), width - Pad - TextX(r)); }

        // ----- Measure ----------------------------------------------------------
        private int ChipsHeight(TreeRow r, int w)
        {
            // No chips means no height; RowHeight adds the gap above chips only when there are
            // some.
            if (r.Chips.Count == 0) return 0;
            int h = Ui.ChipHeight(T);
            int lines = 1, used = 0;
            foreach (var c in r.Chips)
            {
                // A chip wider than the line is capped at w so it fits on a line of its own;
                // PaintRow draws such chips through DrawClippedChip.
                int cw = Math.Min(Ui.ChipWidth(T, c.Key), w);
                // Start a new line only when the chip would overflow and the line already holds a
                // chip, so the first chip on a line always stays.
                if (used > 0 && used + cw > w) { lines++; used = 0; }
                used += cw + T.S(6);
            }
            // Lines are separated by S(6). For example, three chips that fit two to a line give 2
            // lines, so 2 × chip height + S(6). The wrap rule must match the chip loop in
            // PaintRow.
            return lines * h + (lines - 1) * T.S(6);
        }

        private int RowHeight(TreeRow r, int width, bool first)
        {
            if (r.Kind == RowKind.Section)
            {
                // The first section has no top gap and later sections get S(18), matching
                // PaintSection.
                int h = (first ? 0 : T.S(18)) + Ui.Measure("A", T.Label).Height + T.S(8);
                if (!string.IsNullOrEmpty(r.Detail))
                    h += Ui.WrappedHeight(r.Detail, T.Small, width - Pad * 2) + T.S(6);
                return h;
            }
            // Chips and detail are measured at the wide width, and the sub line at the title
            // width, as PaintRow draws them.
            int w = WideW(r, width);
            // The title line starts S(10) below the row top, the same offset PaintRow uses for ty.
            int box = T.S(10) + Ui.Measure("Ag", T.BodyBold).Height;          // title line
            if (!string.IsNullOrEmpty(r.Sub))
                box += T.S(1) + Ui.WrappedHeight(r.Sub, T.Small, TitleW(r, width));
            if (r.Chips.Count > 0) box += T.S(7) + ChipsHeight(r, w);
            if (!string.IsNullOrEmpty(r.Detail)) box += T.S(6) + Ui.WrappedHeight(r.Detail, T.Small, w);
            // A row is at least tall enough for its badge, which PaintRow places S(11) down with
            // height S(24). The smallest row is S(10)+S(24)+S(11) = S(45).
            return Math.Max(box, T.S(10) + BadgeH) + T.S(11);
        }

        public override int MeasureHeight(int width)
        {
            int h = Pad + TitleHeight;
            // With no rows, a fixed S(40) band is left for the empty-state text.
            if (rows.Count == 0) return h + T.S(40) + Pad;
            for (int i = 0; i < rows.Count; i++) h += RowHeight(rows[i], width, i == 0);
            // Trims S(8) from the bottom padding, since each row already ends with S(11) of space.
            return h + Pad - T.S(8);
        }


        // ----- Paint ------------------------------------------------------------
        protected override void PaintContent(Graphics g)
        {
            int y = Pad + TitleHeight;
            if (rows.Count == 0)
            {
                Ui.TextFit(g, EmptyText ?? "No USB ports found.", T.Body, Palette.Muted,
                    Pad, y + T.S(6), Width - Pad * 2);
                return;
            }
            // True once a device or free row has been drawn in the current section, so separators
            // go only between top-level entries, never above a section's first entry.
            bool haveDevice = false;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Uses the same width and first flag as MeasureHeight, so y advances exactly as
                // measured.
                int h = RowHeight(r, Width, i == 0);
                if (r.Kind == RowKind.Section)
                {
                    PaintSection(g, r, y, i == 0);
                    haveDevice = false;
                }
                else
                {
                    // A thin separator from the text column to the right edge, drawn above each
                    // top-level entry after the first in a section.
                    if (r.Level == 0 && haveDevice)
                        using (var pen = new Pen(Palette.Track, 1f))
                            g.DrawLine(pen, TextX(r), y, Width - Pad, y);
                    PaintRow(g, r, y, h);
                    haveDevice = true;
                }
                y += h;
            }
        }

        private void PaintSection(Graphics g, TreeRow r, int y, bool first)
        {
            if (!first) y += T.S(18);
            // A null title becomes empty before uppercasing.
            string title = (r.Title ?? "").ToUpperInvariant();
            int noteW = string.IsNullOrEmpty(r.Note) ? 0 : Ui.Measure(r.Note, T.Small).Width;
            // The note is right-aligned, and the title gets the remaining width minus an S(16)
            // gap.
            int titleW = Width - Pad * 2 - (noteW > 0 ? noteW + T.S(16) : 0);
            // If the note would leave the title less than S(120), the note is dropped and the
            // title takes the full width.
            if (titleW < T.S(120)) { titleW = Width - Pad * 2; noteW = 0; }
            Ui.TextFit(g, title, T.Label, Palette.Muted, Pad, y + T.S(1), titleW);
            if (noteW > 0) Ui.TextAt(g, r.Note, T.Small, Palette.Faint, Width - Pad - noteW, y);
            // Same label-line height and gap that RowHeight adds for a section.
            y += Ui.Measure("A", T.Label).Height + T.S(8);
            if (!string.IsNullOrEmpty(r.Detail))
            {
                int h = Ui.WrappedHeight(r.Detail, T.Small, Width - Pad * 2);
                Ui.Wrapped(g, r.Detail, T.Small, Palette.Muted,
                    new Rectangle(Pad, y - T.S(2), Width - Pad * 2, h));
            }
        }

        /// <summary>
        /// Draws the leads first, then the badge, then the text column from top to bottom, with the
        /// same gaps RowHeight adds.
        /// </summary>
        private void PaintRow(Graphics g, TreeRow r, int y, int h)
        {
            int x0 = X0(r);
            var b = new RectangleF(x0, y + T.F(11), BadgeW, BadgeH);
            float mid = b.Top + b.Height / 2f;

            using (var leads = new Pen(Palette.Border, Math.Max(1f, T.F(1.2))))
            {
                // Level-0 rows have no parent lead. Guide lines are drawn only in columns left of
                // the elbow column (i < Level - 1), and the guide array's length bounds them too.
                if (r.Level > 0)
                {
                    // Guide lines for ancestors that still have a sibling below them.
                    for (int i = 0; i < r.Level - 1 && i < r.Guides.Length; i++)
                        if (r.Guides[i])
                        {
                            // Each guide runs through the centre of the badge column at depth i,
                            // for the full row height.
                            float gx = Pad + i * Indent + BadgeW / 2f;
                            g.DrawLine(leads, gx, y, gx, y + h);
                        }
                    // The elbow joining this port to its hub.
                    float gx2 = Pad + (r.Level - 1) * Indent + BadgeW / 2f;
                    // For the last child the elbow's vertical stops at the badge middle, which
                    // forms an L. Otherwise it runs the full row height to reach the next sibling.
                    g.DrawLine(leads, gx2, y, gx2, r.Last ? mid : y + h);
                    // The horizontal part stops F(3) short of the badge.
                    g.DrawLine(leads, gx2, mid, x0 - T.F(3), mid);
                }
                if (r.HasChildren)
                {
                    float cx = x0 + BadgeW / 2f;
                    // A hub drops a lead from below its badge to the row bottom. It meets the
                    // vertical drawn at the top of its first child's row in the same column.
                    g.DrawLine(leads, cx, b.Bottom + T.F(3), cx, y + h);
                }
            }

            DrawBadge(g, r.Badge, r.Hollow, b);

            int tx0 = TextX(r), tw = TitleW(r, Width), ww = WideW(r, Width);
            int ty = y + T.S(10);

            // Free-port rows use the regular font in a muted colour; device rows use bold in the
            // normal text colour.
            Ui.TextFit(g, r.Title, r.Kind == RowKind.Free ? T.Body : T.BodyBold,
                r.Kind == RowKind.Free ? Palette.Muted : Palette.Text, tx0, ty, tw);
            if (!string.IsNullOrEmpty(r.Value))
            {
                var sz = Ui.Measure(r.Value, T.BodyBold);
                // Neutral and Info values keep the normal text colour; other tones use their ink
                // colour.
                var col = r.ValueTone == Tone.Neutral || r.ValueTone == Tone.Info
                    ? Palette.Text : Palette.Ink(r.ValueTone);
                Ui.TextAt(g, r.Value, T.BodyBold, col, Width - Pad - sz.Width, ty);
            }
            // Advances by the same "Ag" line height that RowHeight measures.
            ty += Ui.Measure("Ag", T.BodyBold).Height;
            if (!string.IsNullOrEmpty(r.Sub))
            {
                ty += T.S(1);
                int h2 = Ui.WrappedHeight(r.Sub, T.Small, tw);
                Ui.Wrapped(g, r.Sub, T.Small, Palette.Muted, new Rectangle(tx0, ty, tw, h2));
                ty += h2;
            }
            if (r.Chips.Count > 0)
            {
                ty += T.S(7);
                int cx = 0, ch = Ui.ChipHeight(T);
                foreach (var c in r.Chips)
                {
                    int need = Ui.ChipWidth(T, c.Key), cw = Math.Min(need, ww);
                    // Same wrap rule and S(6) spacing as ChipsHeight.
                    if (cx > 0 && cx + cw > ww) { cx = 0; ty += ch + T.S(6); }
                    // A chip capped below its natural width is drawn clipped, and the others use
                    // the standard chip drawing.
                    if (cw < need) DrawClippedChip(g, c.Key, c.Value, tx0 + cx, ty, cw);
                    else Ui.Chip(g, T, c.Key, c.Value, tx0 + cx, ty);
                    cx += cw + T.S(6);
                }
                ty += ch;
            }
            if (!string.IsNullOrEmpty(r.Detail))
            {
                ty += T.S(6);
                int h2 = Ui.WrappedHeight(r.Detail, T.Small, ww);
                // Neutral detail is muted; warning or bad detail uses the tone's ink colour.
                var col = r.DetailTone == Tone.Neutral ? Palette.Muted
                    : Palette.Ink(r.DetailTone);
                Ui.Wrapped(g, r.Detail, T.Small, col, new Rectangle(tx0, ty, ww, h2));
            }
        }

        /// <summary>
        /// Draws a chip narrower than its text, clipping the text to the given width.
        /// </summary>
        private void DrawClippedChip(Graphics g, string text, Tone tone, int x, int y, int w)
        {
            // A pill with corner radius half its height, filled with the tone's soft colour; the
            // text is inset S(8) on each side.
            var rc = new RectangleF(x, y, w, Ui.ChipHeight(T));
            Ui.Fill(g, Palette.Soft(tone), rc, rc.Height / 2f);
            Ui.TextFit(g, text, T.SmallBold, Palette.Ink(tone), x + T.S(8), y + T.S(3), w - T.S(16));
        }

        /// <summary>
        /// Fixed body colour for USB 2 connector badges, independent of the palette.
        /// </summary>
        private static readonly Color Usb2Color = Color.FromArgb(0x47, 0x55, 0x69);

        private void DrawBadge(Graphics g, Badge b, bool hollow, RectangleF r)
        {
            // Hidden connectors on the controller itself get a chip-like icon instead of a
            // connector shape.
            if (b == Badge.Internal)
            {
                // A 22 × 22 square centred in the badge rectangle.
                var rc = new RectangleF(r.X + r.Width / 2 - T.F(11), r.Y + r.Height / 2 - T.F(11), T.F(22), T.F(22));
                Ui.Fill(g, Palette.GreySoft, rc, T.F(5));
                Ui.Stroke(g, Palette.Faint, Math.Max(1f, T.F(1.3)), new RectangleF(rc.X + T.F(5), rc.Y + T.F(5), rc.Width - T.F(10), rc.Height - T.F(10)), T.F(2));
                using (var teeth = new Pen(Palette.Faint, Math.Max(1f, T.F(1.2))))
                    for (int i = 0; i < 3; i++)
                    {
                        // Three pins spaced F(3.5) apart along both the top and bottom edges.
                        float x = rc.X + T.F(7.5f) + i * T.F(3.5f);
                        g.DrawLine(teeth, x, rc.Y + T.F(1.5f), x, rc.Y + T.F(4.5f));
                        g.DrawLine(teeth, x, rc.Bottom - T.F(4.5f), x, rc.Bottom - T.F(1.5f));
                    }
                return;
            }
            // USB 3 connectors, Type-C or A, use the Sky colour for their inner bar or slot.
            bool c3 = b == Badge.UsbC3 || b == Badge.UsbA3;
            Color body = c3 ? Palette.Sky : Usb2Color;
            // Hollow badges, used for free ports, blend the body 45% toward white and switch to
            // the lighter border outline and card fill.
            if (hollow) body = Palette.Blend(body, Color.White, 0.45);
            Color outline = hollow ? Palette.Border : Palette.Faint;
            float w = Math.Max(1.2f, T.F(1.6));
            // Type-C is drawn as a rounded stadium with a centred bar; the others as a rectangle
            // with a slot across the top 38% of its height.
            if (b == Badge.UsbC2 || b == Badge.UsbC3)
            {
                var rc = new RectangleF(r.X + T.F(3), r.Y + T.F(5.5f), r.Width - T.F(6), r.Height - T.F(11));
                Ui.Fill(g, hollow ? Palette.Card : Palette.GreySoft, rc, rc.Height / 2);
                Ui.Stroke(g, outline, w, rc, rc.Height / 2);
                var inner = new RectangleF(rc.X + T.F(6), rc.Y + rc.Height / 2 - T.F(1.6f), rc.Width - T.F(12), T.F(3.2f));
                Ui.Fill(g, body, inner, T.F(1.6f));
            }
            else
            {
                var rc = new RectangleF(r.X + T.F(3), r.Y + T.F(3.5f), r.Width - T.F(6), r.Height - T.F(7));
                Ui.Fill(g, hollow ? Palette.Card : Palette.GreySoft, rc, T.F(3));
                Ui.Stroke(g, outline, w, rc, T.F(3));
                var slot = new RectangleF(rc.X + T.F(4), rc.Y + T.F(3), rc.Width - T.F(8), rc.Height * 0.38f);
                Ui.Fill(g, body, slot, T.F(1.5f));
            }
        }


        // ----- Data -------------------------------------------------------------
        public static List<TreeRow> Build(UsbSnapshot s)
        {
            var list = new List<TreeRow>();
            foreach (var c in s.Controllers)
            {
                // Physical ports are listed first, followed by hidden connectors that have
                // something attached.
                var ports  = c.PhysicalPorts();
                var hidden = c.Connectors.Where(k => !k.UserVisible && !k.IsEmpty).ToList();
                // A controller is left out only when it has no physical ports, no occupied hidden
                // connectors and no problem code.
                if (ports.Count == 0 && hidden.Count == 0 && c.Problem == 0) continue;

                var head = new TreeRow { Kind = RowKind.Section, Title = c.Name };
                // The port count in the note covers physical ports only; the kind prefix appears
                // when the controller reports one.
                head.Note = (c.Kind != null ? c.Kind + " · " : "") + Analysis.Plural(ports.Count, "port", "ports");
                // Only one detail is shown, in this order of priority: a controller problem, then
                // the graphics-card note, then the all-ports-visible note, which demo snapshots
                // skip.
                if (c.Problem > 0) head.Detail = "Controller problem: " + UsbText.ProblemText(c.Problem);
                else if (c.OnGraphicsCard)
                    head.Detail = "USB-C port on the graphics card (for VR headsets, USB-C monitors and other devices). " +
                        "The card reports several internal lanes; they are shown as one port.";
                else if (ports.Count > 1 && c.Connectors.All(k => k.UserVisible) && !s.Demo)
                    head.Detail = "This controller doesn't tell Windows which ports are wired to a socket (typical for add-in cards), " +
                        "so every possible port is listed.";
                list.Add(head);
                // Top-level rows start with an empty guide array.
                AddLevel(list, ports.Concat(hidden).ToList(), 0, new bool[0]);
            }
            return list;
        }

        private static void AddLevel(List<TreeRow> list, List<UsbConnector> connectors, int level, bool[] guides)
        {
            // Empty visible connectors are grouped into a single "free" row.
            var free = connectors.Where(k => k.IsEmpty && k.UserVisible).ToList();

            // Order: occupied visible connectors, then one null placeholder standing for all free
            // visible ports, then occupied hidden ones. Empty hidden connectors are dropped.
            var items = new List<UsbConnector>();
            items.AddRange(connectors.Where(k => !k.IsEmpty && k.UserVisible));
            if (free.Count > 0) items.Add(null);
            items.AddRange(connectors.Where(k => !k.IsEmpty && !k.UserVisible));

            // i is counted from 1, so i == count marks the last sibling, which sets the row's Last
            // flag.
            int count = items.Count, i = 0;
            foreach (var conn in items)
            {
                i++;
                if (conn == null) { list.Add(FreeRow(free, level, guides, i == count)); continue; }

                var row = DeviceRow(conn);
                // All siblings share one guides array; AddLevel copies it before changing it for
                // children.
                row.Level = level; row.Guides = guides; row.Last = (i == count);
                list.Add(row);

                var d = conn.Device;
                if (d != null && d.IsHub && d.Children.Count > 0)
                {
                    // Hidden empty hub ports are dropped. If none remain, the hub gets no child
                    // lead.
                    var children = d.Children.Where(k => k.UserVisible || !k.IsEmpty).ToList();
                    if (children.Count > 0)
                    {
                        row.HasChildren = true;
                        // Each child level gets a new array, one entry per column it passes, so the
                        // parent's array stays unchanged for its later siblings.
                        var childGuides = new bool[level];
                        Array.Copy(guides, childGuides, Math.Min(guides.Length, level));
                        // The guide in this row's elbow column (one left of its badge) continues
                        // past the descendants only while this row has a later sibling.
                        if (level > 0) childGuides[level - 1] = !row.Last;
                        // For example, a level-1 hub that is not last passes [true] to its level-2
                        // children, so PaintRow continues its column-0 line through them down to
                        // the hub's next sibling.
                        AddLevel(list, children, level + 1, childGuides);
                    }
                }
            }
        }

        private static TreeRow FreeRow(List<UsbConnector> free, int level, bool[] guides, bool last)
        {
            var row = new TreeRow { Kind = RowKind.Free, Level = level, Guides = guides, Last = last, Hollow = true };
            // Whether to say "hub port" depends only on the first free connector.
            bool hub = free[0].ParentHub != null;
            // The port numbers are condensed by Analysis.Ranges.
            string nums = Analysis.Ranges(free.Select(k => k.Number));
            row.Title = (free.Count == 1 ? (hub ? "Free: hub port " : "Free: port ")
                                         : (hub ? "Free: hub ports " : "Free: ports ")) + nums;

            var parts = new List<string>();
            // Free ports are counted by connector shape and USB generation; each nonzero group
            // adds one part to the sub line.
            int c3 = free.Count(k => k.TypeC && k.Usb3), c2 = free.Count(k => k.TypeC && !k.Usb3);
            int a3 = free.Count(k => !k.TypeC && k.Usb3), a2 = free.Count(k => !k.TypeC && !k.Usb3);
            if (c3 > 0) parts.Add(c3 + " × USB-C (USB 3)");
            if (c2 > 0) parts.Add(c2 + " × USB-C (USB 2.0)");
            if (a3 > 0) parts.Add(a3 + " × USB 3");
            // The "or unknown" suffix is added only to the USB 2.0 group, and only when some free
            // port's capability is unknown.
            if (a2 > 0) parts.Add(a2 + " × USB 2.0" + (free.Any(k => !k.CapabilityKnown) ? " or unknown" : ""));
            row.Sub = string.Join(" · ", parts);
            // Badge preference: USB-A 3, then USB-C 3, then USB-C 2, with USB-A 2 as the fallback.
            row.Badge = a3 > 0 ? Badge.UsbA3 : c3 > 0 ? Badge.UsbC3 : c2 > 0 ? Badge.UsbC2 : Badge.UsbA2;
            return row;
        }

        private static TreeRow DeviceRow(UsbConnector k)
        {
            var row = new TreeRow();
            row.Kind = RowKind.Device;
            // The Internal badge is used only for hidden connectors sitting directly on the
            // controller; hub ports always get a connector badge.
            row.Badge = !k.UserVisible && k.ParentHub == null ? Badge.Internal
                      : k.TypeC ? (k.Usb3 ? Badge.UsbC3 : Badge.UsbC2)
                      : (k.Usb3 ? Badge.UsbA3 : Badge.UsbA2);

            var d = k.Device;
            var sub = new List<string>();
            // Visible ports and hub ports show their label; hidden controller connectors read
            // "Built in".
            sub.Add(k.UserVisible || k.ParentHub != null ? k.Label : "Built in");
            string ct = UsbText.ConnectorType(k);
            if (ct != null) sub.Add(ct);
            if (k.CapabilityKnown) sub.Add(k.Usb3 ? "USB 3 port" : "USB 2.0 port");

            // A connector without a device becomes an error row, with a status explanation in bad
            // tone and no value.
            if (d == null)
            {
                row.Title = "Device not recognized";
                row.Sub = string.Join(" · ", sub);
                row.Chip("Not working", Tone.Bad);
                row.Detail = UsbText.StatusText(k.Status);
                row.DetailTone = Tone.Bad;
                return row;
            }

            // The ID is added only when either ID is nonzero, formatted with Hex4 and separated by
            // a colon.
            if (d.Vid != 0 || d.Pid != 0) sub.Add("ID " + UsbText.Hex4(d.Vid) + ":" + UsbText.Hex4(d.Pid));
            row.Title = d.IsHub ? d.Name + " · " + Analysis.Plural(d.HubPorts, "port", "ports") : d.Name;
            row.Sub = string.Join(" · ", sub);
            row.Value = UsbText.SpeedValue(d.Speed);
            row.Chip(UsbText.KindText(d.Kind), Tone.Neutral);

            var notes = new List<string>();
            // Tracks the most severe note so far. It sets the detail colour, and Bad overrides
            // Warn.
            Tone worst = Tone.Neutral;
            // Only one of these applies: a slow-link warning, a faster-device hint, or a plain
            // speed chip when the speed is known.
            if (d.SlowLink)
            {
                row.Chip("USB 3 device on a USB 2 link", Tone.Warn);
                row.ValueTone = Tone.Warn;
                notes.Add(Analysis.SlowReason(d));
                worst = Tone.Warn;
            }
            else if (d.PlusOnSuper)
            {
                row.Chip("10 Gbps device on a 5 Gbps link", Tone.Info);
                notes.Add("A 10 Gbps port (USB 3.2 Gen 2) and cable would make it up to twice as fast.");
            }
            else if (d.Speed != UsbSpeed.Unknown)
                row.Chip(UsbText.SpeedName(d.Speed), d.IsSuperSpeed ? Tone.Info : Tone.Neutral);

            if (d.IsHub) row.Chip(d.HubBusPowered ? "Bus-powered" : "Self-powered", Tone.Neutral);

            string issue = Analysis.PowerIssue(d);
            // The power chip appears only for non-hub devices whose MaxPowerMa is non-negative.
            if (d.MaxPowerMa >= 0 && !d.IsHub)
            {
                // Self-powered devices that declare at most 100 mA are labelled "Self-powered".
                // Others show their draw against the connector's budget for the device's speed.
                string power = d.SelfPowered && d.MaxPowerMa <= 100 ? "Self-powered"
                    : UsbText.Ma(d.MaxPowerMa) + " of " + UsbText.Ma(k.BudgetMa(d.Speed));
                row.Chip(power, issue != null ? Tone.Warn : Tone.Neutral);
            }
            // A power issue raises the tone to Warn but never lowers a Warn that is already set.
            if (issue != null) { notes.Add(issue); if (worst == Tone.Neutral) worst = Tone.Warn; }

            // Exactly one health chip is added. A driver problem code comes first, then a failure
            // status, otherwise "Driver OK".
            if (d.Problem > 0)
            {
                row.Chip("Driver problem · code " + d.Problem, Tone.Bad);
                notes.Add(UsbText.ProblemText(d.Problem) + (d.ProblemPart != null ? " (" + d.ProblemPart + ")" : ""));
                worst = Tone.Bad;
            }
            else if (UsbText.IsFailureStatus(k.Status))
            {
                row.Chip("Not working", Tone.Bad);
                // The status text is added only when there is no power-issue note.
                if (issue == null) notes.Add(UsbText.StatusText(k.Status));
                worst = Tone.Bad;
            }
            else row.Chip("Driver OK", Tone.Good);

            // Notes are joined with spaces; with none, Detail is null and no detail block is
            // measured or drawn.
            row.Detail = notes.Count > 0 ? string.Join(" ", notes) : null;
            row.DetailTone = worst;
            return row;
        }
    }
}
