/*
 * Drives Board through reflection: reads its private layout to learn where each card is drawn,
 * then feeds left-button down, move and up events to check which clicks and drops it reports. Each
 * test deals a game with fixed arguments onto a 520 by 430 board, so every position comes from the
 * same scaling.
 */
using System.Reflection;
using PacienciaAcessivel;
using Xunit;

public class BoardTests
{
    static Board Dealt(Variant variant)
    {
        var game = new Game(); game.New(variant, Level.Aprendiz, 7);
        return new Board { Size = new Size(520, 430), State = game.State };
    }
    /// <summary>
    /// Reads the private Places list, so the test aims at the very rectangles that painting and
    /// hit-testing use.
    /// </summary>
    static Rectangle Card(Board board, Pile pile, int index) =>
        ((List<(Pile Pile, Rectangle Place, Rectangle[] Cards)>)typeof(Board).GetMethod("Places", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(board, null)!).First(l => l.Pile == pile).Cards[index];
    static void Mouse(Board board, string handler, Point at) =>
        typeof(Board).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(board, [new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0)]);
    /// <summary>
    /// Move and up both go to the target, so a Drag that ends where it starts never passes the
    /// threshold and counts as a click.
    /// </summary>
    static void Drag(Board board, Point from, Point to) { Mouse(board, "OnMouseDown", from); Mouse(board, "OnMouseMove", to); Mouse(board, "OnMouseUp", to); }
    static Point Corner(Rectangle r) => r.Location + new Size(5, 5);

    [Fact]
    public void ClickOnDrawnCardReportsPileAndCardButNoCardOnStock()
    {
        using var board = Dealt(Variant.Klondike);
        var clicks = new List<(Pile, int?)>(); board.PileClicked += (p, i) => clicks.Add((p, i));
        Drag(board, Corner(Card(board, Pile.T3, 2)), Corner(Card(board, Pile.T3, 2)));
        // A stock hit reports the pile with no index, whichever stock card was pressed.
        Drag(board, Corner(Card(board, Pile.Stock, 23)), Corner(Card(board, Pile.Stock, 23)));
        Assert.Equal([(Pile.T3, 2), (Pile.Stock, null)], clicks);
    }

    [Fact]
    public void DragOfFaceUpCardDropsOnPileUnderPointerOrOnNone()
    {
        using var board = Dealt(Variant.Klondike);
        var drops = new List<(Pile, int, Pile)>(); board.CardDropped += (s, i, d) => drops.Add((s, i, d));
        Drag(board, Corner(Card(board, Pile.T1, 0)), Corner(Card(board, Pile.T5, 4)));
        // This corner lies outside every place, so the drop reports Pile.None.
        Drag(board, Corner(Card(board, Pile.T2, 1)), new Point(515, 425));
        // A face-down card and a drop back onto its own column both raise no drop.
        Drag(board, Corner(Card(board, Pile.T2, 0)), Corner(Card(board, Pile.T5, 4)));
        Drag(board, Corner(Card(board, Pile.T7, 6)), Corner(Card(board, Pile.T7, 0)));
        Assert.Equal([(Pile.T1, 0, Pile.T5), (Pile.T2, 1, Pile.None)], drops);
    }

    [Fact]
    public void MoveWithinThresholdIsAClickNotADrop()
    {
        using var board = Dealt(Variant.Klondike);
        var events = new List<string>(); board.PileClicked += (p, i) => events.Add($"click {p} {i}"); board.CardDropped += (s, i, d) => events.Add("drop");
        var at = Corner(Card(board, Pile.T4, 3));
        // At this card size, ten pixels each way stays within the drag threshold.
        Drag(board, at, at + new Size(10, 10));
        Assert.Equal(["click T4 3"], events);
    }

    [Fact]
    public void PyramidClickFindsTopmostCardAndUncoveredCardOverEmptyPlaces()
    {
        using var board = Dealt(Variant.Pyramid);
        var clicks = new List<(Pile, int?)>(); board.PileClicked += (p, i) => clicks.Add((p, i));
        // This point lies in the lower half of the apex, which P1 covers; once P1 and P2 are
        // emptied, the same point hits P0 itself.
        var r = Card(board, Pile.P0, 0); var lower = new Point(r.X + r.Width / 2 - 8, r.Bottom - 5);
        Drag(board, lower, lower);
        board.State!.Nodes[1].Clear(); board.State.Nodes[2].Clear();
        Drag(board, lower, lower);
        Assert.Equal([(Pile.P1, 0), (Pile.P0, 0)], clicks);
    }
}
