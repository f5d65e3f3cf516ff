/*
 * Tests the rules of each solitaire variant through Game by building exact board positions. Play
 * deals a fresh Intermediario game, clears every active pile and lays out the given cards. It then
 * puts every other card of the deal face down under the pile named by rest (face up in FreeCell)
 * and restores the game from its own State. C, Run, R, M and A shorten card creation, pile ranges,
 * moves and activations; M and A drop the message. Each test then plays a short line of moves and
 * checks which are refused, which are allowed and when the game is won.
 */
using PacienciaAcessivel;
using Xunit;

public class VariantRulesTests
{
    /// <summary>
    /// Ranks run from 1 to 13; the tests' own messages name 12 "Dama" and the test names treat 13
    /// as a king.
    /// </summary>
    static Card C(int rank, int suit, bool up = true, int deck = 0) => new(rank, suit, up, deck);
    /// <summary>Face-up cards of one suit and deck from rank a to rank b.</summary>
    static Card[] Run(int suit, int a, int b, int deck = 0) => Enumerable.Range(0, Math.Abs(b - a) + 1).Select(i => C(a + i * Math.Sign(b - a), suit, true, deck)).ToArray();
    /// <summary>
    /// Depends on the Pile enum listing each group, such as Foundation1 to Foundation4, as
    /// consecutive values.
    /// </summary>
    static Pile[] R(Pile first, int n) => Enumerable.Range((int)first, n).Select(i => (Pile)i).ToArray();
    static bool M(Game g, Pile from, Pile to, int n = 1) => g.Move(from, to, n, out _);
    static bool A(Game g, Pile p) => g.Activate(p, out _);

    /// <summary>
    /// An Intermediario game of v restored from the given piles; every other card goes under the
    /// cards of rest, face down (face up in FreeCell).
    /// </summary>
    static Game Play(Variant v, Pile rest, params (Pile Pile, Card[] Cards)[] piles)
    {
        var game = new Game();
        game.New(v, Level.Intermediario, 1);
        // Cards are compared with FaceUp forced to false because record equality includes that
        // flag; without this, Except would miss given cards whose face differs from the deal.
        var given = piles.SelectMany(p => p.Cards).Select(c => c with { FaceUp = false });
        var others = game.ActivePiles.SelectMany(p => game.Cards(p)).Select(c => c with { FaceUp = false }).Except(given).Select(c => c with { FaceUp = v == Variant.FreeCell }).ToList();
        foreach (var p in game.ActivePiles) game.Cards(p).Clear();
        foreach (var (pile, cards) in piles) game.Cards(pile).AddRange(cards);
        // Inserting at index 0 puts the leftover cards beneath the given ones, so the given cards
        // stay on top.
        game.Cards(rest).InsertRange(0, others);
        game.Restore(game.State);
        return game;
    }

    [Theory]
    [InlineData(Variant.Klondike, 3)]
    [InlineData(Variant.Spider, 10)]
    [InlineData(Variant.FreeCell, 0)]
    [InlineData(Variant.Pyramid, 1)]
    [InlineData(Variant.TriPeaks, 1)]
    [InlineData(Variant.Yukon, 0)]
    [InlineData(Variant.Golf, 1)]
    public void NewDealListsItsPilesDrawsAndUndoes(Variant v, int drawn)
    {
        var game = new Game();
        game.New(v, Level.Intermediario, 3);
        // The default arm covers Pyramid and TriPeaks, whose 28 layout cards sit in P0 to P27.
        Pile[] expected = v switch
        {
            Variant.Klondike => [Pile.Stock, Pile.Waste, .. R(Pile.Foundation1, 4), .. R(Pile.T1, 7)],
            Variant.Spider => [Pile.Stock, .. R(Pile.Foundation1, 4), .. R(Pile.Foundation5, 4), .. R(Pile.T1, 7), .. R(Pile.T8, 3)],
            Variant.FreeCell => [.. R(Pile.Cell1, 4), .. R(Pile.Foundation1, 4), .. R(Pile.T1, 7), Pile.T8],
            Variant.Yukon => [.. R(Pile.Foundation1, 4), .. R(Pile.T1, 7)],
            Variant.Golf => [Pile.Stock, Pile.Waste, .. R(Pile.T1, 7)],
            _ => [Pile.Stock, Pile.Waste, .. R(Pile.P0, 28)]
        };
        Assert.Equal(expected, game.ActivePiles);
        // Every pile, held or not, reads without fault, and the active ones hold the whole deck.
        Assert.Equal(v == Variant.Spider ? 104 : 52, R(Pile.Stock, (int)Pile.None + 1).Sum(p => game.Cards(p).Count));
        // Because this total equals the sum over every pile, every inactive pile must be empty.
        Assert.Equal(v == Variant.Spider ? 104 : 52, game.ActivePiles.Sum(p => game.Cards(p).Count));
        var stock = game.Cards(Pile.Stock).Count;
        // Worked counts: Klondike draws 3, Spider deals 10, and Pyramid, TriPeaks and Golf draw 1.
        // FreeCell and Yukon expect 0, where Draw and Undo both return false.
        Assert.Equal(drawn > 0, game.Draw(out _));
        Assert.Equal(stock - drawn, game.Cards(Pile.Stock).Count);
        Assert.Equal(drawn > 0, game.Undo());
        Assert.Equal(stock, game.Cards(Pile.Stock).Count);
    }

    [Fact]
    public void KlondikeAlternatesColoursAndTakesOnlyAKingIntoAnEmptyColumn()
    {
        var game = Play(Variant.Klondike, Pile.Stock, (Pile.T1, [C(8, 3)]), (Pile.T2, [C(7, 2)]), (Pile.T3, [C(7, 0)]), (Pile.T5, [C(13, 1)]));
        // The suit-0 seven is refused on the suit-3 eight while the suit-2 seven is taken. Then
        // T3's seven may not fill the empty T4, but T5's 13 may.
        Assert.False(M(game, Pile.T3, Pile.T1));
        Assert.True(M(game, Pile.T2, Pile.T1));
        Assert.False(M(game, Pile.T3, Pile.T4));
        Assert.True(M(game, Pile.T5, Pile.T4));
    }

    [Fact]
    public void SpiderMovesSameSuitRunsAndRemovesAFinishedRun()
    {
        var game = Play(Variant.Spider, Pile.T4, (Pile.T1, Run(3, 13, 4, 3)), (Pile.T2, Run(2, 13, 3, 3)), (Pile.T3, [C(3, 3, true, 3), .. Run(2, 2, 1, 3)]), (Pile.T4, Run(3, 2, 1, 3)));
        // T3's top three cards mix two suits and cannot move together. Its top two, of suit 2,
        // complete T2's 13-to-3 run, which leaves for Foundation1.
        Assert.False(M(game, Pile.T3, Pile.T1, 3));
        Assert.True(game.Move(Pile.T3, Pile.T2, 2, out var message));
        Assert.Contains("1 sequência(s) completa(s)", message);
        Assert.Equal(Run(2, 13, 1, 3), game.Cards(Pile.Foundation1));
        // Any card fills an empty Spider column.
        Assert.True(M(game, Pile.T3, Pile.T2));
        Assert.True(M(game, Pile.T2, Pile.T1));
        // The 2 and 1 of suit 3 from T4 finish T1's run, which goes to Foundation2; the leftover
        // card now on top of T4 is turned face up.
        Assert.True(M(game, Pile.T4, Pile.T1, 2));
        Assert.Equal(13, game.Cards(Pile.Foundation2).Count);
        Assert.True(game.Cards(Pile.T4).Last().FaceUp);
    }

    [Fact]
    public void FreeCellCellsHoldOneCardAndGroupsNeedFreeSpace()
    {
        // Every cell but Cell4 and every column from T4 to T8 gets a single card, so Cell4 and T3
        // are the only free spaces.
        var game = Play(Variant.FreeCell, Pile.T1, [(Pile.T1, [C(10, 2), C(9, 3), C(8, 2)]), (Pile.T2, [C(11, 0)]),
            .. new[] { Pile.Cell1, Pile.Cell2, Pile.Cell3, Pile.T4, Pile.T5, Pile.T6, Pile.T7, Pile.T8 }.Select((p, i) => (p, new[] { C(i + 1, 1) }))]);
        // Two cards cannot go into a cell, and once one card fills Cell4 it accepts no other.
        Assert.False(M(game, Pile.T1, Pile.Cell4, 2));
        Assert.True(M(game, Pile.T1, Pile.Cell4));
        Assert.False(M(game, Pile.T2, Pile.Cell4));
        // No free cell: one card into the empty column, two onto J♣ since that column stays free.
        Assert.False(M(game, Pile.T1, Pile.T3, 2));
        Assert.True(M(game, Pile.T1, Pile.T2, 2));
        // The cell's card then fills the still-empty T3.
        Assert.True(M(game, Pile.Cell4, Pile.T3));
    }

    [Fact]
    public void PyramidRemovesPairsOfThirteenAndKingsAlone()
    {
        // Rows hold 1 to 7 cards, so P20 ends row 6 and is covered by P26 and P27. The 7 under the
        // stock is the one drawn later.
        var game = Play(Variant.Pyramid, Pile.Stock, (Pile.P20, [C(6, 1)]), (Pile.P26, [C(6, 2)]), (Pile.P27, [C(13, 0)]), (Pile.Waste, [C(7, 3)]), (Pile.Stock, [C(7, 1, false)]));
        // The 6 in P20 plus the 7 on the waste make 13, but P20 is refused while P26 and P27 cover
        // it.
        Assert.False(M(game, Pile.P20, Pile.Waste));
        Assert.False(A(game, Pile.P26));
        Assert.True(game.Move(Pile.P26, Pile.Waste, 1, out var message));
        Assert.Contains("Pirâmide, fileira 7, carta 6", message);
        // A 13 is removed alone, which uncovers P20 for the 6 and the drawn 7. That empties the
        // pyramid and wins, and Undo takes the win back.
        Assert.True(A(game, Pile.P27));
        Assert.True(game.Draw(out _));
        Assert.True(M(game, Pile.P20, Pile.Waste));
        Assert.True(game.Won);
        Assert.True(game.Undo());
        Assert.False(game.Won);
    }

    [Fact]
    public void TriPeaksPlaysAcrossKingAndAceAndTurnsUpUncoveredCards()
    {
        // P0, face down, is covered by P3 and P4. The 2 cannot go on the waste's 13, but the ace
        // can, since play wraps from king to ace.
        var game = Play(Variant.TriPeaks, Pile.Stock, (Pile.P0, [C(3, 1, false)]), (Pile.P3, [C(1, 2)]), (Pile.P4, [C(2, 0)]), (Pile.Waste, [C(13, 3)]));
        Assert.False(A(game, Pile.P0));
        Assert.False(A(game, Pile.P4));
        Assert.True(game.Activate(Pile.P3, out var message));
        Assert.Contains("Picos, fileira 2, carta 1", message);
        Assert.True(A(game, Pile.P4));
        // Once the ace and the 2 leave P3 and P4, P0 is uncovered and turned up, and the 3 goes on
        // the 2, ending the game.
        Assert.True(game.Cards(Pile.P0)[0].FaceUp);
        Assert.True(A(game, Pile.P0));
        Assert.True(game.Won);
    }

    [Fact]
    public void GolfHasNoAceKingPlay()
    {
        var game = Play(Variant.Golf, Pile.Stock, (Pile.T1, [C(1, 3)]), (Pile.T2, [C(12, 0)]), (Pile.Waste, [C(13, 2)]), (Pile.Stock, [C(2, 1, false)]));
        // In Golf the ace may not go on the 13, while the queen, one rank below, is both playable
        // and the move the hint names.
        Assert.False(A(game, Pile.T1));
        Assert.Contains("Dama de paus de Coluna 2 para Descarte", game.Hint());
        Assert.True(A(game, Pile.T2));
        // The drawn 2 lets the ace follow, and emptying the last column wins.
        Assert.True(game.Draw(out _));
        Assert.True(A(game, Pile.T1));
        Assert.True(game.Won);
    }

    [Fact]
    public void YukonMovesAnUnorderedFaceUpGroupAndTakesOnlyAKingIntoAnEmptyColumn()
    {
        // The one card not laid out, the jack of suit 2, lies face down under T1's three cards.
        var game = Play(Variant.Yukon, Pile.T1, (Pile.Foundation1, Run(0, 1, 13)), (Pile.Foundation2, Run(1, 1, 13)), (Pile.Foundation3, Run(2, 1, 10)), (Pile.Foundation4, Run(3, 1, 10)),
            (Pile.T1, [C(12, 3), C(13, 3), C(11, 3)]), (Pile.T2, [C(13, 2)]), (Pile.T3, [C(12, 2)]));
        // The unordered queen-king-jack group may not fill the empty T4, since a king is not at
        // its base. It may go onto T2's suit-2 king, because its base queen fits there.
        Assert.False(M(game, Pile.T1, Pile.T4, 3));
        Assert.True(M(game, Pile.T1, Pile.T2, 3));
        // The jack of hearts under the group turned up.
        Assert.True(M(game, Pile.T1, Pile.Foundation3));
        // T2's top two cards, with the suit-3 king at their base, may fill the emptied T1. The
        // listed moves then finish both foundations.
        Assert.True(M(game, Pile.T2, Pile.T1, 2));
        foreach (var (from, to) in new[] { (Pile.T1, Pile.Foundation4), (Pile.T2, Pile.Foundation4), (Pile.T1, Pile.Foundation4), (Pile.T3, Pile.Foundation3), (Pile.T2, Pile.Foundation3) }) Assert.True(M(game, from, to));
        Assert.True(game.Won);
    }

    [Theory]
    [InlineData(Variant.Pyramid, Pile.P4, "Pirâmide, fileira 3, carta 2", "P7 P11 P16 P22", "P15 P10 P6 P3 P1 P0")]
    [InlineData(Variant.TriPeaks, Pile.P2, "Picos, fileira 1, carta 3, carta fechada e coberta", "P7 P15 P24", "P14 P6 P1")]
    public void NodesAreNamedAndWalkedDownAndUp(Variant v, Pile start, string description, string down, string up)
    {
        var game = new Game();
        game.New(v, Level.Basico, 5);
        var navigation = new CardNavigation();
        navigation.FocusPile(start);
        Assert.StartsWith(description, navigation.Description(game, start));
        // Records Current after each successful step and stops at the first step MoveCard refuses,
        // so the upward walk starts where the downward one ended.
        string Walk(int direction) { var piles = new List<Pile>(); while (navigation.MoveCard(game, direction)) piles.Add(navigation.Current); return string.Join(" ", piles); }
        Assert.Equal(down, Walk(1));
        Assert.Equal(up, Walk(-1));
    }
}
