/*
 * Runs a Klondike game and hands every other variant to the variant members of this partial class.
 * New deals a shuffled deck into State, Draw and Move change State and then call Commit, and Undo
 * pops saved snapshots back into State. Commit keeps three structures in step: the undo stack of
 * earlier snapshots, the stack of earlier last moves, and the set of position keys reached so far.
 * The hint code enumerates LegalMoves and simulates each one on a copy with PreviewMove or
 * PreviewDraw. It drops any move that reverses the last move or returns to a visited position, and
 * ranks the rest with Usefulness.
 */
namespace PacienciaAcessivel;

/// <summary>The core of the game, with no window or audio.</summary>
public sealed partial class Game
{
    /// <summary>
    /// Snapshots taken before each committed action. Undo pops them, and their keys rebuild
    /// visitedPositions after an undo.
    /// </summary>
    private readonly Stack<Snapshot> undo = new();
    /// <summary>
    /// Runs parallel to undo: each entry is the lastMove value that was current when the matching
    /// snapshot was pushed, so Undo can restore it.
    /// </summary>
    private readonly Stack<MoveHint?> previousMoves = new();
    /// <summary>
    /// Position keys from PositionKey for the current line of play. Hints refuse any move whose
    /// result is already in this set, which prevents back-and-forth suggestions.
    /// </summary>
    private readonly HashSet<string> visitedPositions = new(StringComparer.Ordinal);
    /// <summary>
    /// The most recent committed move. It is null after a draw, a recycle, a new game or a restore.
    /// The hint search skips the exact reverse of this move.
    /// </summary>
    private MoveHint? lastMove;

    public Snapshot State { get; private set; } = new();
    public bool CanUndo => undo.Count > 0;
    /// <summary>
    /// Klondike turns three cards on Intermediario and Hard and one card otherwise. Other variants
    /// take their count from VariantDrawCount.
    /// </summary>
    public int DrawCount => State.Variant != Variant.Klondike ? VariantDrawCount : State.Level is Level.Intermediario or Level.Hard ? 3 : 1;
    /// <summary>
    /// A Klondike game is won when all 52 cards are on the four foundations.
    /// </summary>
    public bool Won => State.Variant == Variant.Klondike
        ? State.Foundation.Sum(p => p.Count) == 52
        : VariantWon;
    /// <summary>
    /// Klondike recycles only when the stock is empty and the waste is not. On Hard this is allowed
    /// once, because Passes counts completed recycles.
    /// </summary>
    public bool CanRecycle => State.Variant == Variant.Klondike
        ? State.Stock.Count == 0 && State.Waste.Count > 0 && (State.Level != Level.Hard || State.Passes < 1)
        : VariantCanRecycle;

    /// <summary>
    /// Deals a new Klondike game. A given seed makes the shuffle, and so the deal, repeatable;
    /// without a seed the shared generator is used.
    /// </summary>
    public void New(Level level, int? seed = null)
    {
    // The undo history belongs to the previous game and must not survive the new deal.
    undo.Clear();
    // Builds 52 cards: ranks 1 to 13 in suits 0 to 3, all face down and all from deck 0, which is
    // what Validate expects for Klondike.
    var deck = Enumerable.Range(0, 4).SelectMany(suit => Enumerable.Range(1, 13).Select(rank => new Card(rank, suit, false, 0))).ToList();
    var random = seed is null ? Random.Shared : new Random(seed.Value);
    // Fisher-Yates shuffle: each position, from the end down, swaps with a random index at or
    // below it, so every order is equally likely.
    for (var i = deck.Count - 1; i > 0; i--) { var j = random.Next(i + 1); (deck[i], deck[j]) = (deck[j], deck[i]); }
    var s = new Snapshot { Level = level };
    // Cards come off the end of the list. Column col gets col + 1 cards with only the last one
    // face up, so the seven columns take 28 cards and 24 remain for the stock.
    for (var col = 0; col < 7; col++) for (var n = 0; n <= col; n++) { var c = deck[^1]; deck.RemoveAt(deck.Count - 1); s.Tableau[col].Add(c with { FaceUp = n == col }); }
    s.Stock = deck;
    State = s;
    ResetHintHistory();
    }

    /// <summary>
    /// Throws InvalidDataException on the first broken rule, so Restore never adopts a malformed
    /// snapshot. Non-Klondike variants are handed to ValidateVariant.
    /// </summary>
    public static void Validate(Snapshot s)
    {
        if (!Enum.IsDefined(s.Variant)) throw new InvalidDataException("Modalidade inválida.");
        if (s.Variant != Variant.Klondike) { ValidateVariant(s); return; }
        // Klondike must have exactly four empty cells, no nodes and no removed cards.
        if (s.Cells is null || s.Cells.Length != 4 || s.Cells.Any(c => c is null || c.Count > 0) || s.Nodes is null || s.Nodes.Length != 0 || s.Removed is null || s.Removed.Count > 0)
            throw new InvalidDataException("Pilhas extras em Klondike.");
        if (!Enum.IsDefined(s.Level) || s.Stock is null || s.Waste is null || s.Tableau is null || s.Foundation is null || s.Tableau.Length != 7 || s.Foundation.Length != 4 || s.Tableau.Any(t => t is null) || s.Foundation.Any(t => t is null) || s.Passes < 0 || s.Moves < 0 || s.Score < 0 || s.Level == Level.Hard && s.Passes > 1) throw new InvalidDataException("Estrutura de partida inválida.");
        var all = s.Stock.Concat(s.Waste).Concat(s.Tableau.SelectMany(t => t)).Concat(s.Foundation.SelectMany(t => t)).ToArray();
        // Requires exactly 52 distinct rank-suit pairs from deck 0, with the stock all face down
        // and the waste all face up.
        if (all.Length != 52 || all.Any(c => c.Deck != 0 || c.Rank < 1 || c.Rank > 13 || c.Suit < 0 || c.Suit > 3) || all.Select(c => (c.Rank, c.Suit)).Distinct().Count() != 52 || s.Stock.Any(c => c.FaceUp) || s.Waste.Any(c => !c.FaceUp))
            throw new InvalidDataException("As 52 cartas da partida são inválidas ou estão repetidas.");
        // Each foundation is built up from the Ace in one suit: the card at index i must have rank
        // i + 1 and the same suit as index 0.
        foreach (var f in s.Foundation) for (var i = 0; i < f.Count; i++) if (!f[i].FaceUp || f[i].Rank != i + 1 || f[i].Suit != f[0].Suit) throw new InvalidDataException("Fundação inválida.");
        foreach (var t in s.Tableau)
        {
            if (t.Count > 0 && !t[^1].FaceUp) throw new InvalidDataException("Topo da coluna fechado.");
            // Once a face-up card appears, every card after it must be face up, one rank lower and
            // of the other colour. Face-down cards may only lie beneath the first face-up card.
            for (var i = 1; i < t.Count; i++) if (t[i - 1].FaceUp && (!t[i].FaceUp || t[i - 1].Rank != t[i].Rank + 1 || t[i - 1].Red == t[i].Red)) throw new InvalidDataException("Sequência de coluna inválida.");
        }
    }

    /// <summary>
    /// Validates the snapshot, then adopts a clone of it rather than the argument itself. It also
    /// clears undo, so the restored position becomes the start of the history.
    /// </summary>
    public void Restore(Snapshot s)
    {
        Validate(s);
        State = s.Clone();
        undo.Clear();
        ResetHintHistory();
    }

    /// <summary>
    /// Called after State has changed, with the snapshot taken before the change. It pushes that
    /// snapshot and the old lastMove together so Undo can pop both, counts the move on the new
    /// State and records the new position key.
    /// </summary>
    private void Commit(Snapshot previous, MoveHint? move = null)
    {
        undo.Push(previous);
        previousMoves.Push(lastMove);
        lastMove = move;
        State.Moves++;
        visitedPositions.Add(PositionKey(State));
    }

    /// <summary>
    /// Starts a fresh history that holds only the current position, as needed after a deal or a
    /// restore.
    /// </summary>
    private void ResetHintHistory()
    {
        previousMoves.Clear();
        lastMove = null;
        visitedPositions.Clear();
        visitedPositions.Add(PositionKey(State));
    }

    /// <summary>
    /// Returns false when there is nothing to undo.
    /// </summary>
    public bool Undo()
    {
        if (undo.Count == 0) return false;
        // The popped snapshot carries its own Moves and Score, so those values revert too.
        State = undo.Pop();
        lastMove = previousMoves.Pop();
        // The visited set is rebuilt from the current position and the remaining earlier ones.
        // Positions reached only after the undone step become available to hints again.
        visitedPositions.Clear();
        visitedPositions.Add(PositionKey(State));
        foreach (var previous in undo.Reverse()) visitedPositions.Add(PositionKey(previous));
        return true;
    }

    public bool Draw(out string message)
    {
        if (State.Variant != Variant.Klondike) return DrawVariant(out message);
        if (Won) { message = "Partida concluída."; return false; }
        if (State.Stock.Count == 0)
        {
            if (!CanRecycle) { message = "Não há mais cartas disponíveis para virar neste nível."; return false; }
            var before = State.Clone();
            // Reversing the waste and turning it face down restores the original draw order. Waste
            // A, B, C with C on top becomes stock C, B, A; since cards are drawn from the end, A
            // comes out first again.
            State.Stock = State.Waste.AsEnumerable().Reverse().Select(c => c with { FaceUp = false }).ToList();
            State.Waste.Clear();
            // Passes counts recycles, which CanRecycle limits on Hard.
            State.Passes++;
            Commit(before);
            message = "Monte recomposto. Pressione novamente para comprar cartas.";
            return true;
        }
        var previous = State.Clone();
        // Draws up to DrawCount cards; with three-card draw and two cards left, n is 2.
        var n = Math.Min(DrawCount, State.Stock.Count);
        // Each card is taken from the end of the stock and appended face up, so the last card
        // drawn becomes the visible top of the waste.
        for (var i = 0; i < n; i++) { var c = State.Stock[^1]; State.Stock.RemoveAt(State.Stock.Count - 1); State.Waste.Add(c with { FaceUp = true }); }
        Commit(previous);
        message = $"Comprou {n} carta{(n > 1 ? "s" : "")}. Visível: {State.Waste[^1].Name}.";
        return true;
    }

    public IReadOnlyList<Pile> ActivePiles => VariantRules.ActivePiles(State);

    public List<Card> Cards(Pile p) => VariantRules.Cards(State, p);

    public string LabelFor(Pile p) => VariantRules.Label(State, p);

    /// <summary>
    /// Checks a Klondike move of the last count cards of from onto to. The stock is never a source
    /// or a target, and the waste is never a target. Runs longer than one card may only leave a
    /// tableau column.
    /// </summary>
    public bool CanMove(Pile from, Pile to, int count = 1)
    {
        if (!ActivePiles.Contains(from) || !ActivePiles.Contains(to)) return false;
        if (State.Variant != Variant.Klondike) return CanMoveVariant(from, to, count);
        if (Won || from == to || from == Pile.Stock || to is Pile.Stock or Pile.Waste || count < 1) return false;
        var source = Cards(from);
        var destination = Cards(to);
        if (source.Count < count) return false;
        if (from is not (>= Pile.T1 and <= Pile.T7) && count != 1) return false;
        var run = source.Skip(source.Count - count).ToArray();
        if (run.Any(c => !c.FaceUp)) return false;
        // The moved run must itself descend by one rank with alternating colours.
        for (var i = 1; i < run.Length; i++) if (run[i - 1].Rank != run[i].Rank + 1 || run[i - 1].Red == run[i].Red) return false;
        var first = run[0];
        if (to is >= Pile.Foundation1 and <= Pile.Foundation4)
        {
            if (count != 1) return false;
            // A foundation accepts a single card: an Ace when it is empty, otherwise the next rank
            // of the same suit.
            return destination.Count == 0 ? first.Rank == 1 : destination[^1].Suit == first.Suit && destination[^1].Rank + 1 == first.Rank;
        }
        else if (to is >= Pile.T1 and <= Pile.T7)
        {
            // Only a King may start an empty column.
            if (destination.Count == 0) return first.Rank == 13;
            return destination[^1].FaceUp && destination[^1].Rank == first.Rank + 1 && destination[^1].Red != first.Red;
        }
        return false;
    }

    /// <summary>
    /// Carries out a legal move by changing the pile lists from Cards in place. Commit then saves
    /// the clone taken before the change, for Undo.
    /// </summary>
    public bool Move(Pile from, Pile to, int count, out string message)
    {
        if (State.Variant != Variant.Klondike) return MoveVariant(from, to, count, out message);
        if (!CanMove(from, to, count)) { message = "Movimento inválido segundo as regras da paciência."; return false; }
        var previous = State.Clone();
        var source = Cards(from);
        var destination = Cards(to);
        var moved = source.GetRange(source.Count - count, count);
        source.RemoveRange(source.Count - count, count);
        destination.AddRange(moved);
        // If the move exposes a face-down card in a tableau column, that card is turned up and
        // scores 5 points.
        if (from is >= Pile.T1 and <= Pile.T7 && source.Count > 0 && !source[^1].FaceUp) { source[^1] = source[^1] with { FaceUp = true }; State.Score += 5; }
        // Adds 10 points when the target is at or after Foundation1 in the Pile order, and 5
        // otherwise. For example, a foundation move that also exposes a card scores 15.
        State.Score += to is >= Pile.Foundation1 ? 10 : 5;
        Commit(previous, new MoveHint(from, to, count, moved[0], ""));
        message = $"{(count == 1 ? moved[0].Name : count + " cartas")} para {Label(to)}. {(Won ? "Parabéns! Você concluiu a paciência!" : "")}";
        return true;
    }

    /// <summary>
    /// Lazily yields every move that CanMove accepts, trying each run length from each non-stock
    /// pile onto each non-stock pile. It reads State while it iterates.
    /// </summary>
    public IEnumerable<(Pile From, Pile To, int Count)> LegalMoves()
    {
        foreach (var from in ActivePiles.Where(p => p != Pile.Stock))
        {
            var cards = Cards(from);
            for (var count = 1; count <= cards.Count; count++)
                foreach (var to in ActivePiles.Where(p => p != Pile.Stock))
                    if (CanMove(from, to, count))
                        yield return (from, to, count);
        }
    }

    private static List<Card> CardsIn(Snapshot state, Pile pile) => VariantRules.Cards(state, pile);

    /// <summary>
    /// Builds a string that identifies a position however it was reached. It holds the variant,
    /// every active pile's cards as hex rank, suit, deck and face-up flag, and the removed cards;
    /// Moves and Score are left out. On Hard the pass count is appended, so the same layout with a
    /// different number of recycles counts as a different position.
    /// </summary>
    private static string PositionKey(Snapshot state)
    {
        var piles = VariantRules.ActivePiles(state).Select(pile => string.Join(",", CardsIn(state, pile).Select(card => $"{card.Rank:X}{card.Suit}{card.Deck}{(card.FaceUp ? 1 : 0)}")));
        return state.Variant + "|" + string.Join("/", piles)
            + "|removed:" + string.Join(",", state.Removed.Select(card => $"{card.Rank}:{card.Suit}:{card.Deck}"))
            + (state.Level == Level.Hard ? "|" + state.Passes : "");
    }

    /// <summary>
    /// Applies a move to a clone of State with no checks, no scoring and no Commit; callers pass
    /// only moves that CanMove accepted. The exposed column card is turned up just as Move does, so
    /// the resulting key matches the one Move would produce.
    /// </summary>
    private Snapshot PreviewMove(Pile from, Pile to, int count)
    {
        var preview = State.Clone();
        var source = CardsIn(preview, from);
        var destination = CardsIn(preview, to);
        var moved = source.GetRange(source.Count - count, count);
        destination.AddRange(moved);
        source.RemoveRange(source.Count - count, count);
        if (from is >= Pile.T1 and <= Pile.T7 && source.Count > 0 && !source[^1].FaceUp) source[^1] = source[^1] with { FaceUp = true };
        return preview;
    }

    /// <summary>
    /// Clone-based counterpart of Draw. It returns the position a draw or recycle would produce, or
    /// null when Draw would refuse.
    /// </summary>
    private Snapshot? PreviewDraw()
    {
        if (Won || State.Stock.Count == 0 && !CanRecycle) return null;
        var preview = State.Clone();
        if (preview.Stock.Count == 0)
        {
            preview.Stock = preview.Waste.AsEnumerable().Reverse().Select(card => card with { FaceUp = false }).ToList();
            preview.Waste.Clear();
            preview.Passes++;
        }
        else
        {
            var drawn = Math.Min(DrawCount, preview.Stock.Count);
            for (var i = 0; i < drawn; i++)
            {
                preview.Waste.Add(preview.Stock[^1] with { FaceUp = true });
                preview.Stock.RemoveAt(preview.Stock.Count - 1);
            }
        }
        return preview;
    }

    /// <summary>
    /// True if any foundation would accept the card: an Ace on an empty pile, otherwise the next
    /// rank in the same suit.
    /// </summary>
    private static bool FitsFoundation(Card card, Snapshot state) =>
        state.Foundation.Any(pile => pile.Count == 0
            ? card.Rank == 1
            : pile[^1].Suit == card.Suit && pile[^1].Rank + 1 == card.Rank);

    /// <summary>
    /// Rates a Klondike move by the first rule that applies, highest first. Revealing a face-down
    /// card scores 10000, a target at or after Foundation1 8000, and playing from the waste 6000.
    /// Emptying a column onto a non-empty one scores 3000. Otherwise, if the card left on top of
    /// the source fits a foundation it scores 5000, or 4000 if it fits another column. Zero means
    /// no reason was found.
    /// </summary>
    private (int Value, string Reason) Usefulness(Pile from, Pile to, int count, Snapshot preview)
    {
        var sourceBefore = Cards(from);
        // This is the card just below the run. With column [face-down, 5, 4] and count 2, index ^3
        // is the face-down card, so the move reveals it.
        if (from is >= Pile.T1 and <= Pile.T7 && sourceBefore.Count > count && !sourceBefore[^(count + 1)].FaceUp)
            return (10000, "Isso revela uma carta fechada.");
        if (to is >= Pile.Foundation1)
            return (8000, "Isso avança uma fundação.");
        if (from == Pile.Waste)
            return (6000, "Isso aproveita a carta do descarte e libera a próxima.");
        var sourceAfter = CardsIn(preview, from);
        // Emptying a column only counts when the run lands on cards, not when it moves into
        // another empty column.
        if (sourceAfter.Count == 0 && Cards(to).Count > 0)
            return (3000, "Isso libera uma coluna vazia para um Rei.");
        if (sourceAfter.Count > 0)
        {
            var released = sourceAfter[^1];
            if (FitsFoundation(released, preview))
                return (5000, "Isso libera uma carta que pode ir para uma fundação.");
            for (var i = 0; i < preview.Tableau.Length; i++)
            {
                var other = Pile.T1 + i;
                if (other == from || other == to) continue;
                var target = preview.Tableau[i];
                var fits = target.Count == 0
                    ? released.Rank == 13 && sourceAfter.Any(card => !card.FaceUp)
                    : target[^1].Rank == released.Rank + 1 && target[^1].Red != released.Red;
                if (fits) return (4000, "Isso libera a carta de baixo para outro encaixe.");
            }
        }
        return (0, "");
    }

    /// <summary>
    /// Picks the highest-rated new Klondike move, or returns null if no move rates above zero. On
    /// ties, the first move found is kept.
    /// </summary>
    public MoveHint? FindMoveHint()
    {
        if (State.Variant != Variant.Klondike) return FindVariantHint();
        MoveHint? best = null;
        var bestValue = 0;
        foreach (var (from, to, count) in LegalMoves())
        {
            // Sources at or after Foundation1 are skipped, so moves back out of a foundation are
            // never suggested.
            if (from >= Pile.Foundation1) continue;
            var cards = Cards(from);
            var moved = cards[^count];
            // Skips the exact reversal of the last committed move: the two piles swapped, the same
            // count and the same leading card.
            if (lastMove is { } last && last.From == to && last.To == from && last.Count == count && last.First.Rank == moved.Rank && last.First.Suit == moved.Suit)
                continue;
            // Considers a move only if it targets a foundation, lands on cards, comes from a pile
            // below T1 in the Pile order, or leaves cards behind. Moving a whole column into an
            // empty column would only relocate it.
            if (to is >= Pile.Foundation1 || Cards(to).Count != 0 || from < Pile.T1 || cards.Count != count)
            {
                var preview = PreviewMove(from, to, count);
                // A move that recreates a position already reached in this line of play is not
                // suggested.
                if (visitedPositions.Contains(PositionKey(preview)))
                    continue;
                var (value, reason) = Usefulness(from, to, count, preview);
                if (value > bestValue) { bestValue = value; best = new MoveHint(from, to, count, moved, reason); }
            }
        }
        return best;
    }

    /// <summary>
    /// Offers, in this order: the best move hint; else a draw or recycle, if it yields an unvisited
    /// position; else a message that no new suggestion exists.
    /// </summary>
    public string Hint()
    {
        if (State.Variant != Variant.Klondike) return HintVariant();
        if (Won) return "Partida concluída. As quatro fundações estão completas.";
        if (FindMoveHint() is { } move) return Describe(move);
        var preview = PreviewDraw();
        if (preview is not null && !visitedPositions.Contains(PositionKey(preview)))
            return State.Stock.Count > 0 ? "Dica da mesa: compre cartas no Monte com Espaço. Não encontrei um novo movimento útil entre as cartas abertas." : "Dica da mesa: recomponha o Monte com Espaço e compre novamente. A posição das cartas mudou desde a passagem anterior.";
        return "Não encontrei uma nova sugestão útil sem voltar a posições já percorridas. Não vou orientar um vai-e-volta. Isso não prova que a partida esteja perdida; você pode explorar outras alternativas ou desfazer uma jogada.";
    }

    /// <summary>
    /// Turns a hint into spoken guidance. It reads the current piles, so it must run against the
    /// same State the hint came from.
    /// </summary>
    private string Describe(MoveHint move)
    {
        var source = Cards(move.From);
        var destination = Cards(move.To);
        var hidden = source.Count - move.Count;
        var cards = move.Count == 1 ? move.First.Name : $"a sequência de {move.Count} cartas que começa com {move.First.Name}";
        // Gives the moved card's place among the open cards of its column. With 3 face-down cards,
        // 3 face-up cards and a 2-card run, hidden is 4 and the first face-up index is 3, so it
        // reads card 2 of 3.
        var sourceProgress = (move.From is >= Pile.T1 and <= Pile.T7)
            ? $", carta aberta {hidden - source.FindIndex(c => c.FaceUp) + 1} de {source.Count(c => c.FaceUp)}"
            : "";
        var target = destination.Count == 0 ? "vazia" : $"sobre {destination[^1].Name}";
        return $"Dica geral da mesa: mover {cards} de {Label(move.From)}{sourceProgress}, para {Label(move.To)} {target}. {move.Reason} " +
            "Explore até a carta indicada na origem, pressione Enter e confirme a pilha de destino. A dica independe da coluna em foco.";
    }

    /// <summary>
    /// Maps a pile to its Portuguese name. Each range is numbered from its first member, so T8 to
    /// T10 become columns 8 to 10 and Foundation5 to Foundation8 become foundations 5 to 8. Any
    /// other pile gives an empty string.
    /// </summary>
    public static string Label(Pile p) => p switch
    {
        Pile.Stock => "Monte",
        Pile.Waste => "Descarte",
        >= Pile.T1 and <= Pile.T7 => $"Coluna {p - Pile.T1 + 1}",
        >= Pile.Foundation1 and <= Pile.Foundation4 => $"Fundação {p - Pile.Foundation1 + 1}",
        >= Pile.T8 and <= Pile.T10 => $"Coluna {p - Pile.T8 + 8}",
        >= Pile.Cell1 and <= Pile.Cell4 => $"Célula livre {p - Pile.Cell1 + 1}",
        >= Pile.Foundation5 and <= Pile.Foundation8 => $"Fundação {p - Pile.Foundation5 + 5}",
        _ => ""
    };

    /// <summary>
    /// Describes a Klondike pile for speech; other variants use CardNavigation. For a column it
    /// says how many cards are closed and names every open card.
    /// </summary>
    public string PileDescription(Pile p)
    {
        if (State.Variant != Variant.Klondike) return new CardNavigation().Description(this, p);
        var cards = Cards(p);
        if (p == Pile.Stock) return $"Monte, {cards.Count} cartas fechadas";
        if (cards.Count == 0) return Label(p) + ", vazio";
        if (p is Pile.Waste or >= Pile.Foundation1) return $"{Label(p)}, {cards[^1].Name}, {cards.Count} cartas";
        var closed = cards.Count(c => !c.FaceUp);
        return $"{Label(p)}, {closed} fechadas, {cards.Count - closed} abertas: {string.Join(", ", cards.Where(c => c.FaceUp).Select(c => c.Name))}";
    }
}
