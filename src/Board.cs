namespace PacienciaAcessivel;

/// <summary>
/// The drawn table, for the mouse only: it paints State and turns a click into PileClicked and a
/// drag into CardDropped. The keyboard stays on the pile list, so the board is never a tab stop.
/// </summary>
public sealed class Board : Control
{
    private static readonly Brush RedInk = new SolidBrush(Color.FromArgb(200, 0, 0)), Tint = new SolidBrush(Color.FromArgb(110, 0, 150, 255));
    private Pile downPile = Pile.None; private int? downIndex; private Point down; private bool moved;
    public Snapshot? State { get; set; }
    public Pile? SelectedSource { get; set; }
    public Pile FocusedPile { get; set; }
    public int FocusedCardIndex { get; set; }
    public int SelectedCardIndex { get; set; } = -1;
    public event Action<Pile, int?>? PileClicked;
    public event Action<Pile, int, Pile>? CardDropped;

    public Board()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false); TabStop = false; BackColor = Color.DarkGreen;
    }

    /// <summary>
    /// Each active pile's place and its cards' rectangles, bottom to top, in drawing order; painting
    /// and hit-testing both read it. Cards scale with the control: one slot per column (7, 8 or 10),
    /// the top row above, columns fanned down and squeezed to fit, nodes half a card apart per row.
    /// </summary>
    private List<(Pile Pile, Rectangle Place, Rectangle[] Cards)> Places()
    {
        var list = new List<(Pile, Rectangle, Rectangle[])>();
        if (State is not { } s) return list;
        var v = s.Variant; const int m = 6;
        var slots = v == Variant.TriPeaks ? 10 : Math.Max(7, VariantRules.ColumnCount(v));
        var pitch = Width / (float)slots;
        var h = (int)Math.Min(pitch * 1.25f, (Height - 3 * m) / (v == Variant.Pyramid ? 4f : 3.5f)); var w = h * 5 / 7;
        Rectangle At(float slot, float y) => new((int)(slot * pitch + (pitch - w) / 2), (int)y, w, h);
        // A node sits midway over the two it covers; the base row, which covers nothing, starts at slot 0.
        int Depth(int n) => VariantRules.Children(v, n) is [var a, _] ? 1 + Depth(a) : 0;
        float X(int n) => VariantRules.Children(v, n) is [var a, var b] ? (X(a) + X(b)) / 2 : n - (v == Variant.Pyramid ? 21 : 18);
        foreach (var p in VariantRules.ActivePiles(s))
        {
            var cards = VariantRules.Cards(s, p); var column = VariantRules.IsColumn(p);
            var place = VariantRules.IsNode(p) ? At(X(p - Pile.P0), m + (Depth(0) - Depth(p - Pile.P0)) * h / 2f)
                : column ? At(p >= Pile.T8 ? p - Pile.T8 + 7 : p - Pile.T1, 2 * m + h)
                : At((v == Variant.TriPeaks ? 4 : 0) + p switch { Pile.Stock => 0, Pile.Waste => 1, _ when VariantRules.IsCell(p) => p - Pile.Cell1, _ => slots - s.Foundation.Length + (p >= Pile.Foundation5 ? p - Pile.Foundation5 + 4 : p - Pile.Foundation1) }, v == Variant.TriPeaks ? 2 * m + 2.5f * h : m);
            float Step(Card c) => column ? c.FaceUp ? h / 3.5f : h / 7f : 0;
            var fan = cards.Take(cards.Count - 1).Sum(Step); var scale = fan > Height - m - place.Bottom ? (Height - m - place.Bottom) / fan : 1;
            var rects = new Rectangle[cards.Count]; float y = place.Y;
            for (var i = 0; i < cards.Count; y += Step(cards[i++]) * scale) rects[i] = place with { Y = (int)y };
            list.Add((p, place, rects));
        }
        return list;
    }

    /// <summary>The topmost card under the point; failing that, an empty place; else Pile.None. The stock gives no index.</summary>
    private (Pile Pile, int? Index) Hit(Point point)
    {
        var layout = Places();
        for (var k = layout.Count - 1; k >= 0; k--)
            for (var i = layout[k].Cards.Length - 1; i >= 0; i--)
                if (layout[k].Cards[i].Contains(point)) return (layout[k].Pile, layout[k].Pile == Pile.Stock ? null : i);
        foreach (var (pile, place, _) in layout) if (place.Contains(point)) return (pile, null);
        return (Pile.None, null);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var layout = Places();
        if (State is not { } s || layout.Count == 0) return;
        var g = e.Graphics; var h = layout[0].Place.Height;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var small = new Font(FontFamily.GenericSansSerif, h / 5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var big = new Font(FontFamily.GenericSansSerif, h / 3.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var empty = new Pen(Color.LightGray, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        foreach (var (_, place, rects) in layout) if (rects.Length == 0) g.DrawRectangle(empty, place);
        foreach (var (pile, _, rects) in layout)
        {
            var cards = VariantRules.Cards(s, pile);
            for (var i = 0; i < rects.Length; i++)
            {
                var (r, c) = (rects[i], cards[i]);
                g.FillRectangle(c.FaceUp ? Brushes.White : Brushes.RoyalBlue, r);
                if (!c.FaceUp) g.DrawRectangle(Pens.White, Rectangle.Inflate(r, -3, -3));
                else
                {
                    var text = (c.Rank switch { 1 => "A", 11 => "V", 12 => "D", 13 => "R", _ => c.Rank.ToString() }) + c.Symbol;
                    g.DrawString(text, small, c.Red ? RedInk : Brushes.Black, r.X + 1, r.Y + 1);
                    // The big label only on cards nothing covers, so no scrap of it shows between covering nodes.
                    if (i == rects.Length - 1 && (!VariantRules.IsNode(pile) || VariantRules.Uncovered(s, pile - Pile.P0))) g.DrawString(text, big, c.Red ? RedInk : Brushes.Black, r with { Y = r.Y + h / 2, Height = h / 2 }, center);
                }
                if (pile == SelectedSource && i >= SelectedCardIndex) g.FillRectangle(Tint, r);
                g.DrawRectangle(Pens.Black, r);
            }
        }
        // The marks come last so no card covers them: a thick blue frame round the selected cards,
        // and a yellow frame edged in black round the visible part of the focused card.
        var selected = layout.FindIndex(l => l.Pile == SelectedSource);
        if (selected >= 0 && layout[selected].Cards is { Length: > 0 } run)
            using (var pen = new Pen(Color.DodgerBlue, 6)) g.DrawRectangle(pen, Rectangle.Inflate(Rectangle.Union(run[Math.Max(0, Math.Min(SelectedCardIndex, run.Length - 1))], run[^1]), 7, 7));
        var focused = layout.FindIndex(l => l.Pile == FocusedPile);
        if (focused < 0) return;
        var (_, spot, all) = layout[focused]; var f = FocusedCardIndex;
        var frame = f >= 0 && f < all.Length ? f + 1 < all.Length && all[f + 1].Y > all[f].Y ? all[f] with { Height = all[f + 1].Y - all[f].Y } : all[f] : all.Length > 0 ? all[^1] : spot;
        using (var pen = new Pen(Color.Black, 8)) g.DrawRectangle(pen, Rectangle.Inflate(frame, 1, 1));
        using (var pen = new Pen(Color.Yellow, 4)) g.DrawRectangle(pen, Rectangle.Inflate(frame, 1, 1));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { (downPile, downIndex) = Hit(e.Location); down = e.Location; moved = false; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (downPile != Pile.None && Places()[0].Place is var card && MouseMoves.PastThreshold(down.X, down.Y, e.X, e.Y, card.Width, card.Height)) moved = true;
    }

    /// <summary>A release without a drag is a click; after a drag from a face-up card, a drop on whatever pile lies under the pointer but the source.</summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var (source, index) = (downPile, downIndex); downPile = Pile.None;
        if (source == Pile.None) return;
        if (!moved) PileClicked?.Invoke(source, index);
        else if (index is int i && VariantRules.Cards(State!, source)[i].FaceUp && Hit(e.Location).Pile is var to && to != source) CardDropped?.Invoke(source, i, to);
    }
}
