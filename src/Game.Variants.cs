/*
 * Adds the non-Klondike variants to the same Game class, reusing its State, undo history, Commit
 * and position keys. New deals each variant's layout and validates it. The public entry points
 * forward here whenever State.Variant is not Klondike, to CanMoveVariant, MoveVariant, DrawVariant
 * and the variant hint search. Moves change State in place; then RevealAfterRemoval turns up
 * exposed cards and, in Spider, CompleteSpider clears finished suits before Commit records the
 * step. Hints come from replaying each legal move on a separate Game restored from State and
 * scoring the result.
 */
namespace PacienciaAcessivel;

public sealed partial class Game
{
    /// <summary>
    /// Cards per draw: Spider deals one card to each of its ten columns, FreeCell and Yukon have no
    /// draw, and the rest turn one card.
    /// </summary>
    private int VariantDrawCount => State.Variant == Variant.Spider ? 10 : State.Variant is Variant.FreeCell or Variant.Yukon ? 0 : 1;
    /// <summary>
    /// Pyramid recycles allowed: 2 on Aprendiz and Basico, 1 on Intermediario, none otherwise.
    /// ValidateVariant applies the same table.
    /// </summary>
    public int PyramidRedeals => State.Level is Level.Aprendiz or Level.Basico ? 2 : State.Level == Level.Intermediario ? 1 : 0;
    /// <summary>
    /// Among the variants, only Pyramid can pass this check.
    /// </summary>
    private bool VariantCanRecycle => State.Variant == Variant.Pyramid && State.Stock.Count == 0 && State.Waste.Count > 0 && State.Passes < PyramidRedeals;
    /// <summary>
    /// Spider is won with all 104 cards in its foundations, Pyramid and TriPeaks when every node is
    /// empty, Golf when every column is empty, and the remaining variants with 52 foundation cards.
    /// </summary>
    private bool VariantWon => State.Variant switch
    {
        Variant.Spider => State.Foundation.Sum(p => p.Count) == 104,
        Variant.Pyramid or Variant.TriPeaks => State.Nodes.All(p => p.Count == 0),
        Variant.Golf => State.Tableau.All(p => p.Count == 0),
        _ => State.Foundation.Sum(p => p.Count) == 52
    };

    /// <summary>
    /// Deals a new game of any variant; Klondike goes to the Klondike overload. The same seed
    /// reproduces the same deal.
    /// </summary>
    public void New(Variant variant, Level level, int? seed = null)
    {
        if (!Enum.IsDefined(variant) || !Enum.IsDefined(level)) throw new ArgumentException("Modalidade ou nível inválido.");
        if (variant == Variant.Klondike) { New(level, seed); return; }
        undo.Clear();
        // The column count comes from VariantRules. Spider has 8 foundations, FreeCell and Yukon
        // have 4, and the others have none. Node variants get 28 single-card slots.
        var state = new Snapshot { Variant = variant, Level = level, Tableau = Enumerable.Range(0, VariantRules.ColumnCount(variant)).Select(_ => new List<Card>()).ToArray(), Foundation = Enumerable.Range(0, variant == Variant.Spider ? 8 : variant is Variant.FreeCell or Variant.Yukon ? 4 : 0).Select(_ => new List<Card>()).ToArray(), Nodes = Enumerable.Range(0, VariantRules.HasNodes(variant) ? 28 : 0).Select(_ => new List<Card>()).ToArray() };
        // Spider difficulty is its suit count: 4 on Hard, 2 on Intermediario and 1 on other
        // levels.
        state.SpiderSuits = level == Level.Hard ? 4 : level == Level.Intermediario ? 2 : 1;
        var cards = new List<Card>();
        var suits = variant == Variant.Spider ? state.SpiderSuits == 1 ? new[] { 3 } : state.SpiderSuits == 2 ? new[] { 2, 3 } : new[] { 0, 1, 2, 3 } : new[] { 0, 1, 2, 3 };
        // Spider always has 104 cards: 8 copies of one suit, 4 copies of two suits, or 2 full
        // decks. Deck numbers tell the copies apart.
        var decks = variant == Variant.Spider ? 8 / state.SpiderSuits : 1;
        for (var deck = 0; deck < decks; deck++) foreach (var suit in suits) for (var rank = 1; rank <= 13; rank++) cards.Add(new Card(rank, suit, false, deck));
        var random = seed is null ? Random.Shared : new Random(seed.Value);
        for (var i = cards.Count - 1; i > 0; i--) { var j = random.Next(i + 1); (cards[i], cards[j]) = (cards[j], cards[i]); }
        // Takes the card at the end of the shuffled list and gives it the requested orientation.
        Card Deal(bool faceUp) { var c = cards[^1]; cards.RemoveAt(cards.Count - 1); return c with { FaceUp = faceUp }; }
        // Spider: columns 0 to 3 get 6 cards and columns 4 to 9 get 5, with only the top card face
        // up. This uses 54 cards and leaves 50 for five deals of ten.
        if (variant == Variant.Spider)
            for (var col = 0; col < 10; col++) for (var n = 0; n < (col < 4 ? 6 : 5); n++) state.Tableau[col].Add(Deal(n == (col < 4 ? 5 : 4)));
        else if (variant == Variant.FreeCell)
            for (var n = 0; n < 52; n++) state.Tableau[n % 8].Add(Deal(true));
        else if (variant == Variant.Yukon)
        {
            // Yukon starts with the Klondike shape of 28 cards, then adds four face-up cards to
            // each of columns 1 to 6. That uses the other 24 cards and leaves no stock.
            for (var col = 0; col < 7; col++) for (var n = 0; n <= col; n++) state.Tableau[col].Add(Deal(n == col));
            for (var col = 1; col < 7; col++) for (var n = 0; n < 4; n++) state.Tableau[col].Add(Deal(true));
        }
        else if (variant == Variant.Golf)
            for (var col = 0; col < 7; col++) for (var n = 0; n < 5; n++) state.Tableau[col].Add(Deal(true));
        else
            for (var n = 0; n < 28; n++) state.Nodes[n].Add(Deal(variant == Variant.Pyramid || n >= 18));
        // Golf has seven face-up columns of five. The 28 nodes are all face up in Pyramid, but in
        // TriPeaks only indexes 18 and above are face up. TriPeaks and Golf then start with one
        // waste card.
        if (variant is Variant.TriPeaks or Variant.Golf) state.Waste.Add(Deal(true));
        // Whatever was not dealt becomes the stock: 24 cards in Pyramid, 23 in TriPeaks and 16 in
        // Golf.
        state.Stock = cards;
        State = state;
        ResetHintHistory();
        // Checks the fresh deal against the same rules that Restore uses.
        Validate(State);
    }

    /// <summary>
    /// Validation for every non-Klondike variant. It throws InvalidDataException on the first rule
    /// broken.
    /// </summary>
    private static void ValidateVariant(Snapshot s)
    {
        var columns = VariantRules.ColumnCount(s.Variant);
        var foundations = s.Variant == Variant.Spider ? 8 : s.Variant is Variant.FreeCell or Variant.Yukon ? 4 : 0;
        // The pile arrays must have the variant's sizes with no null entries, there must be four
        // cells, and each node holds at most one card.
        if (!Enum.IsDefined(s.Level) || s.Stock is null || s.Waste is null || s.Tableau is null || s.Tableau.Length != columns || s.Tableau.Any(p => p is null)
            || s.Foundation is null || s.Foundation.Length != foundations || s.Foundation.Any(p => p is null)
            || s.Cells is null || s.Cells.Length != 4 || s.Cells.Any(p => p is null)
            || s.Nodes is null || s.Nodes.Length != (VariantRules.HasNodes(s.Variant) ? 28 : 0) || s.Nodes.Any(p => p is null || p.Count > 1)
            || s.Removed is null || s.Passes < 0 || s.Moves < 0 || s.Score < 0) throw new InvalidDataException("Estrutura inválida para a modalidade.");
        var suits = s.SpiderSuits;
        if (s.Variant == Variant.Spider && suits is not (1 or 2 or 4)) throw new InvalidDataException("Número de naipes inválido no Spider.");
        var all = s.Stock.Concat(s.Waste).Concat(s.Tableau.SelectMany(p => p)).Concat(s.Foundation.SelectMany(p => p)).Concat(s.Cells.SelectMany(p => p)).Concat(s.Nodes.SelectMany(p => p)).Concat(s.Removed).ToArray();
        var expected = s.Variant == Variant.Spider ? 104 : 52;
        // Cards are identified by rank, suit and deck, so Spider's copies count as distinct. The
        // total must be exactly 104 or 52.
        if (all.Length != expected || all.Any(c => c.Rank < 1 || c.Rank > 13 || c.Suit < 0 || c.Suit > 3 || c.Deck < 0) || all.Select(c => (c.Rank, c.Suit, c.Deck)).Distinct().Count() != expected) throw new InvalidDataException("Cartas repetidas, ausentes ou inválidas.");
        if (s.Variant == Variant.Spider)
        {
            int[] allowed = suits == 1 ? [3] : suits == 2 ? [2, 3] : [0, 1, 2, 3];
            // Spider cards may use only the suits and deck numbers its suit count allows. The
            // stock holds at most 50 cards in whole rows of ten, and the waste and removed piles
            // stay empty.
            if (all.Any(c => !allowed.Contains(c.Suit) || c.Deck >= 8 / suits) || s.Stock.Count > 50 || s.Stock.Count % 10 != 0 || s.Waste.Count != 0 || s.Removed.Count != 0) throw new InvalidDataException("Baralho Spider inválido.");
            foreach (var pile in s.Foundation)
                if (pile.Count != 0 && (pile.Count != 13 || !pile.Select((card, i) => card.FaceUp && card.Rank == 13 - i && card.Suit == pile[0].Suit).All(ok => ok))) throw new InvalidDataException("Sequência concluída inválida.");
        }
        else if (all.Any(c => c.Deck != 0)) throw new InvalidDataException("A modalidade usa um único baralho.");
        // The stock must be face down; waste, removed and cell cards must be face up, with at most
        // one card per cell.
        if (s.Stock.Any(c => c.FaceUp) || s.Waste.Any(c => !c.FaceUp) || s.Removed.Any(c => !c.FaceUp) || s.Cells.Any(p => p.Count > 1 || p.Any(c => !c.FaceUp))) throw new InvalidDataException("Orientação das cartas inválida.");
        if (s.Variant is not Variant.FreeCell && s.Cells.Any(p => p.Count > 0)) throw new InvalidDataException("Célula fora do FreeCell.");
        if (s.Variant is Variant.FreeCell or Variant.Yukon && (s.Stock.Count > 0 || s.Waste.Count > 0)) throw new InvalidDataException("Esta modalidade não tem monte ou descarte.");
        // Validate sends only non-Klondike snapshots here, so only Pyramid may hold removed cards
        // or a nonzero pass count.
        if (s.Variant is not (Variant.Pyramid or Variant.Klondike) && s.Removed.Count > 0) throw new InvalidDataException("Cartas removidas fora da Pirâmide.");
        if (s.Variant is not (Variant.Pyramid or Variant.Klondike) && s.Passes != 0) throw new InvalidDataException("Esta modalidade não recicla o monte.");
        if (s.Variant == Variant.Pyramid)
        {
            // The same redeal table as PyramidRedeals, repeated here because this method is
            // static.
            var allowedRedeals = s.Level is Level.Aprendiz or Level.Basico ? 2 : s.Level == Level.Intermediario ? 1 : 0;
            if (s.Passes > allowedRedeals) throw new InvalidDataException("Reciclagens excedidas.");
            // Removed cards are read in order as either a lone King or a pair that adds to 13: [K,
            // 6, 7] passes, [6, 8] does not. MoveVariant appends the source card and then its
            // partner, matching this reading.
            for (var i = 0; i < s.Removed.Count; i++)
            {
                if (s.Removed[i].Rank == 13) continue;
                if (i + 1 >= s.Removed.Count || s.Removed[i].Rank + s.Removed[i + 1].Rank != 13) throw new InvalidDataException("Par removido inválido.");
                i++;
            }
        }
        // FreeCell and Yukon foundations rise from the Ace in one suit.
        if (s.Variant is Variant.FreeCell or Variant.Yukon)
            foreach (var pile in s.Foundation)
                for (var i = 0; i < pile.Count; i++) if (!pile[i].FaceUp || pile[i].Rank != i + 1 || pile[i].Suit != pile[0].Suit) throw new InvalidDataException("Fundação inválida.");
        foreach (var p in s.Tableau)
        {
            // In every variant the top of a column is face up and no face-down card lies above a
            // face-up one. FreeCell and Golf columns have no face-down cards at all.
            if (p.Count > 0 && !p[^1].FaceUp) throw new InvalidDataException("Topo de coluna fechado.");
            var sawFaceUp = false;
            foreach (var c in p)
            {
                if (c.FaceUp) sawFaceUp = true;
                else if (sawFaceUp) throw new InvalidDataException("Carta fechada acima de aberta.");
            }
            if (s.Variant is Variant.FreeCell or Variant.Golf && p.Any(c => !c.FaceUp)) throw new InvalidDataException("Todas as cartas devem estar abertas.");
        }
        // Pyramid nodes are always face up. A TriPeaks node is face up exactly when
        // VariantRules.Uncovered reports it uncovered.
        for (var i = 0; i < s.Nodes.Length; i++) if (s.Nodes[i].Count > 0) { var up = s.Nodes[i][0].FaceUp; if ((s.Variant == Variant.Pyramid && !up) || (s.Variant == Variant.TriPeaks && up != VariantRules.Uncovered(s, i))) throw new InvalidDataException("Cobertura da carta inválida."); }
    }

    /// <summary>
    /// A pile offers a card when it is active, is not the stock or a Spider foundation, and its top
    /// card is face up and, for a node, uncovered.
    /// </summary>
    public bool IsAvailable(Pile pile)
    {
        if (!ActivePiles.Contains(pile) || pile == Pile.Stock || State.Variant == Variant.Spider && VariantRules.IsFoundation(pile)) return false;
        var cards = Cards(pile);
        return cards.Count > 0 && cards[^1].FaceUp && (!VariantRules.IsNode(pile) || VariantRules.Uncovered(State, pile - Pile.P0));
    }

    /// <summary>
    /// True where a single activation completes the action: any TriPeaks node, any Golf column, or
    /// an available Pyramid King, which is removed alone.
    /// </summary>
    public bool ImmediateAction(Pile pile) =>
        (State.Variant == Variant.TriPeaks && VariantRules.IsNode(pile))
        || (State.Variant == Variant.Golf && VariantRules.IsColumn(pile))
        || (State.Variant == Variant.Pyramid && IsAvailable(pile) && Cards(pile) is { Count: > 0 } run && run[^1].Rank == 13);

    /// <summary>
    /// Single-step action: in Pyramid, a move from a pile to itself removes a King; otherwise the
    /// card goes to the waste.
    /// </summary>
    public bool Activate(Pile pile, out string message) => Move(pile, State.Variant == Variant.Pyramid ? pile : Pile.Waste, 1, out message);

    /// <summary>
    /// Checks whether a variant move is legal. The source must be available. Pyramid, TriPeaks and
    /// Golf return from their own rules; the column variants go on to run, target and capacity
    /// checks.
    /// </summary>
    private bool CanMoveVariant(Pile from, Pile to, int count)
    {
        if (Won || count < 1 || !ActivePiles.Contains(from) || !ActivePiles.Contains(to) || !IsAvailable(from)) return false;
        var source = Cards(from);
        var destination = Cards(to);
        if (count > source.Count) return false;
        if (State.Variant == Variant.Pyramid)
            return count == 1 && IsAvailable(to) && (from == to
                ? source[^1].Rank == 13
                : source[^1].Rank + destination[^1].Rank == 13);
        if (State.Variant is Variant.TriPeaks or Variant.Golf)
            return count == 1 && from != Pile.Waste && to == Pile.Waste && destination.Count > 0
                && VariantRules.Adjacent(source[^1].Rank, destination[^1].Rank, State.Variant == Variant.TriPeaks);
        if (from == to || to is Pile.Stock or Pile.Waste || VariantRules.IsFoundation(from) && State.Variant == Variant.Spider) return false;
        bool fromColumn = VariantRules.IsColumn(from), toColumn = VariantRules.IsColumn(to);
        if (!fromColumn && count != 1) return false;
        var run = source.Skip(source.Count - count).ToArray();
        if (run.Any(c => !c.FaceUp)) return false;
        Card first = run[0];
        // Yukon lets any face-up group move regardless of order. Spider runs must keep one suit,
        // and the other variants must alternate colour.
        if (State.Variant != Variant.Yukon)
            for (var i = 1; i < run.Length; i++)
                if (run[i - 1].Rank != run[i].Rank + 1 || (State.Variant == Variant.Spider ? run[i - 1].Suit != run[i].Suit : run[i - 1].Red == run[i].Red)) return false;
        // Cells exist only in FreeCell, and each takes one card when empty.
        if (VariantRules.IsCell(to)) return State.Variant == Variant.FreeCell && count == 1 && destination.Count == 0;
        // No move may place a card on a Spider foundation; CompleteSpider fills those directly.
        if (VariantRules.IsFoundation(to)) return State.Variant != Variant.Spider && count == 1 && (destination.Count == 0 ? first.Rank == 1 : destination[^1].Suit == first.Suit && destination[^1].Rank + 1 == first.Rank);
        if (!toColumn) return false;
        // FreeCell and Spider accept any card in an empty column. The other column variants require
        // a King.
        if (!(destination.Count == 0 ? State.Variant is Variant.FreeCell or Variant.Spider || first.Rank == 13 : destination[^1].Rank == first.Rank + 1 && (State.Variant == Variant.Spider || destination[^1].Red != first.Red))) return false;
        // A multi-card FreeCell move is limited by free space: free cells + 1, times 2 to the
        // power of the empty columns, not counting an empty target. With 2 free cells and 1 other
        // empty column, 6 cards can move.
        if (State.Variant == Variant.FreeCell && count > 1)
        {
            var freeCells = State.Cells.Count(p => p.Count == 0);
            var freeColumns = State.Tableau.Count(p => p.Count == 0) - (destination.Count == 0 ? 1 : 0);
            if (count > (freeCells + 1) * (1 << freeColumns)) return false;
        }
        return true;
    }

    /// <summary>
    /// Turns up each face-down column top and, in TriPeaks, each face-down node that Uncovered
    /// reports uncovered, scoring 5 points per card.
    /// </summary>
    private void RevealAfterRemoval()
    {
        foreach (var c in State.Tableau) if (c.Count > 0 && !c[^1].FaceUp) { c[^1] = c[^1] with { FaceUp = true }; State.Score += 5; }
        if (State.Variant == Variant.TriPeaks) for (var i = 0; i < State.Nodes.Length; i++) if (State.Nodes[i].Count > 0 && !State.Nodes[i][0].FaceUp && VariantRules.Uncovered(State, i)) { State.Nodes[i][0] = State.Nodes[i][0] with { FaceUp = true }; State.Score += 5; }
    }

    /// <summary>
    /// Moves every finished suit run from the end of a column to the first empty foundation,
    /// scoring 100 for each, and returns how many were removed. The scan repeats until a pass
    /// removes nothing. The eight foundations match the eight runs that 104 cards can form.
    /// </summary>
    private int CompleteSpider()
    {
        var count = 0;
        bool changed;
        do
        {
            changed = false;
            foreach (var column in State.Tableau)
            {
                if (column.Count < 13) continue;
                var run = column.TakeLast(13).ToArray();
                // The last 13 cards must be face up and of one suit, with the King first and the
                // Ace at the end.
                if (!run.Select((card, index) => card.FaceUp && card.Rank == 13 - index && card.Suit == run[0].Suit).All(ok => ok)) continue;
                State.Foundation.First(pile => pile.Count == 0).AddRange(run);
                column.RemoveRange(column.Count - 13, 13);
                State.Score += 100;
                count++;
                changed = true;
                RevealAfterRemoval();
            }
        } while (changed);
        return count;
    }

    /// <summary>
    /// Carries out a variant move after CanMoveVariant accepts it, or returns false with a rule
    /// reminder for the variant.
    /// </summary>
    private bool MoveVariant(Pile from, Pile to, int count, out string message)
    {
        if (!CanMoveVariant(from, to, count))
        {
            message = State.Variant == Variant.Spider ? "No Spider, mova uma carta ou sequência ordenada do mesmo naipe, encaixando pelo valor."
                : State.Variant == Variant.FreeCell ? "No FreeCell, confira a ordem, a alternância de cores e o espaço nas células e colunas auxiliares."
                : State.Variant == Variant.Pyramid ? "Escolha duas cartas livres que somem treze, ou um Rei sozinho."
                : State.Variant is Variant.TriPeaks or Variant.Golf ? "Escolha uma carta disponível de valor vizinho ao descarte."
                : "Movimento inválido para esta modalidade.";
            return false;
        }
        var previous = State.Clone();
        var source = Cards(from);
        var destination = Cards(to);
        // Read before the source changes: the first card of the moved run, which the hint record
        // keeps for reversal checks.
        var first = source[^count];
        var removed = 0;
        if (State.Variant == Variant.Pyramid)
        {
            // Pyramid removes cards instead of moving them. The source top goes to Removed, and
            // for a pair the target top follows, which keeps each pair adjacent for
            // ValidateVariant.
            State.Removed.Add(source[^1]);
            source.RemoveAt(source.Count - 1);
            if (from != to) { var pair = Cards(to); State.Removed.Add(pair[^1]); pair.RemoveAt(pair.Count - 1); }
            State.Score += 10;
            message = from == to ? $"Rei removido de {LabelFor(from)}." : $"Par de treze removido de {LabelFor(from)} e {LabelFor(to)}.";
        }
        else
        {
            var moved = source.GetRange(source.Count - count, count);
            source.RemoveRange(source.Count - count, count);
            destination.AddRange(moved);
            State.Score += VariantRules.IsFoundation(to) ? 10 : 5;
            message = $"{first.Name}{(count > 1 ? $" e mais {count - 1} cartas" : "")} de {LabelFor(from)} para {LabelFor(to)}.";
        }
        // Revealing and Spider completion run before Commit, so the recorded position and its key
        // include their effects.
        RevealAfterRemoval();
        if (State.Variant == Variant.Spider) removed = CompleteSpider();
        if (removed > 0) message += $" {removed} sequência(s) completa(s) do mesmo naipe retirada(s).";
        Commit(previous, new MoveHint(from, to, count, first, ""));
        if (Won) message += " Parabéns! Modalidade concluída!";
        return true;
    }

    /// <summary>
    /// Variant draw. FreeCell and Yukon refuse. An empty stock recycles only where CanRecycle
    /// allows, which only Pyramid can. Otherwise Spider deals a row and the other variants turn one
    /// card onto the waste.
    /// </summary>
    private bool DrawVariant(out string message)
    {
        if (Won) { message = "Partida concluída."; return false; }
        if (State.Variant is Variant.FreeCell or Variant.Yukon) { message = "Esta modalidade não tem compra; todas as cartas já foram distribuídas."; return false; }
        if (State.Stock.Count == 0)
        {
            if (!CanRecycle) { message = "Não há compra ou reciclagem disponível."; return false; }
            var before = State.Clone();
            State.Stock = State.Waste.AsEnumerable().Reverse().Select(c => c with { FaceUp = false }).ToList();
            State.Waste.Clear();
            State.Passes++;
            Commit(before);
            message = "Monte recomposto. Espaço compra a próxima carta.";
            return true;
        }
        // Spider may deal a row only when all ten columns have cards.
        if (State.Variant == Variant.Spider && State.Tableau.Any(p => p.Count == 0)) { message = "Preencha todas as dez colunas antes de distribuir outra fileira do Spider."; return false; }
        var previous = State.Clone();
        int complete;
        if (State.Variant == Variant.Spider)
        {
            // Deals one face-up card onto each column; the stock holds whole rows of ten, so ten
            // cards are there. A dealt card can complete a run, which is why CompleteSpider runs
            // next.
            for (var i = 0; i < 10; i++) { var c = State.Stock[^1]; State.Stock.RemoveAt(State.Stock.Count - 1); State.Tableau[i].Add(c with { FaceUp = true }); }
            complete = CompleteSpider();
            message = $"Distribuída uma carta em cada uma das dez colunas.{(complete > 0 ? $" {complete} sequência(s) completa(s) retirada(s)." : "")}";
        }
        else
        {
            var c = State.Stock[^1]; State.Stock.RemoveAt(State.Stock.Count - 1); State.Waste.Add(c with { FaceUp = true });
            message = $"Descarte: {c.Name}.";
        }
        Commit(previous);
        if (Won) message += " Parabéns! Modalidade concluída!";
        return true;
    }

    /// <summary>
    /// Finds the best variant move by replaying each candidate on a separate Game restored from
    /// State. Scoring therefore reflects the real Move, including reveals and Spider completion.
    /// Returns null when no candidate scores above zero.
    /// </summary>
    private MoveHint? FindVariantHint()
    {
        MoveHint? best = null; int bestValue = int.MinValue;
        foreach (var (from, to, count) in LegalMoves())
        {
            // Never suggests taking a card off a foundation or moving a card between cells.
            if (VariantRules.IsFoundation(from) || (VariantRules.IsCell(from) && VariantRules.IsCell(to))) continue;
            var cards = Cards(from); var moved = cards[^count];
            // Skips undoing the last move: the two piles swapped, the same count and an equal
            // leading card.
            if (lastMove is { } last && last.From == to && last.To == from && last.Count == count && last.First == moved) continue;
            // Moving a whole column into an empty column would only relocate it.
            if (VariantRules.IsColumn(to) && Cards(to).Count == 0 && VariantRules.IsColumn(from) && Cards(from).Count == count) continue;
            // Restore validates State and gives the preview its own clone and an empty history to
            // play the move on.
            var preview = new Game();
            preview.Restore(State);
            preview.Move(from, to, count, out _);
            if (visitedPositions.Contains(PositionKey(preview.State))) continue;
            // Scoring starts at 100, or 0 in Spider, so a Spider move must gain something to be
            // suggested. Node variants add 1000 plus the number of face-up nodes after the move.
            // Column variants add 1000 per card reaching the foundations (a completed Spider run
            // gives 13000), 500 per card revealed, 100 for landing on the same suit and 200 for
            // emptying a column, and subtract 50 for using a cell. A plain FreeCell move to a cell
            // scores 50.
            var value = State.Variant == Variant.Spider ? 0 : 100;
            if (State.Variant is Variant.Pyramid or Variant.TriPeaks or Variant.Golf)
                value += 1000 + preview.State.Nodes.Count(p => p.Count > 0 && p[0].FaceUp);
            else
            {
                value += 1000 * (preview.State.Foundation.Sum(p => p.Count) - State.Foundation.Sum(p => p.Count));
                value += 500 * (State.Tableau.Sum(p => p.Count(c => !c.FaceUp)) - preview.State.Tableau.Sum(p => p.Count(c => !c.FaceUp)));
                if (VariantRules.IsColumn(to) && Cards(to).Count > 0 && Cards(to)[^1].Suit == moved.Suit) value += 100;
                if (VariantRules.IsCell(to)) value -= 50;
                if (VariantRules.IsColumn(from) && preview.Cards(from).Count == 0) value += 200;
            }
            // Only a positive score strictly above the best so far replaces it, so the first of
            // several equal candidates is kept.
            if (value <= 0 || value <= bestValue) continue;
            bestValue = value;
            // The reason text follows the first of these effects that is present: foundation gain,
            // a revealed card, cell use, an emptied column, then a generic Spider or other
            // message.
            var reason = preview.State.Foundation.Sum(p => p.Count) > State.Foundation.Sum(p => p.Count)
                ? "Isso avança uma fundação ou completa uma sequência."
                : preview.State.Tableau.Sum(p => p.Count(c => !c.FaceUp)) < State.Tableau.Sum(p => p.Count(c => !c.FaceUp))
                    ? "Isso revela uma carta fechada."
                    : VariantRules.IsCell(to) ? "Isso usa uma célula temporária para liberar a carta de baixo."
                    : VariantRules.IsColumn(from) && preview.Cards(from).Count == 0 ? "Isso libera uma coluna para manobras."
                    : State.Variant == Variant.Spider ? "Isso reúne cartas em sequência do mesmo naipe." : "Isso reorganiza as cartas; a sugestão não garante solução.";
            best = new MoveHint(from, to, count, moved, reason);
        }
        return best;
    }

    /// <summary>
    /// Builds hint text for the variants: the best move; else a draw when the stock can be used;
    /// else a recycle if it leads to a new position.
    /// </summary>
    private string HintVariant()
    {
        if (Won) return "Partida concluída.";
        if (FindVariantHint() is { } move)
        {
            // Pyramid wording names both cards of the pair, or only the King when the move targets
            // its own pile.
            if (State.Variant == Variant.Pyramid) return move.From == move.To ? $"Dica geral: remova o Rei em {LabelFor(move.From)} com Enter." : $"Dica geral: combine {move.First.Name} em {LabelFor(move.From)} com {Cards(move.To)[^1].Name} em {LabelFor(move.To)}. Some treze; Enter na primeira e depois na segunda.";
            return $"Dica geral da mesa: {move.First.Name}{(move.Count > 1 ? $" e as {move.Count - 1} cartas sobre ela" : "")} de {LabelFor(move.From)} para {LabelFor(move.To)}. {move.Reason} A dica independe do foco atual. Explore até essa carta, Enter seleciona e outro Enter confirma o destino; em TriPeaks/Golf basta Enter na carta.";
        }
        // Suggests drawing whenever the stock has cards, except in Spider while a column is empty,
        // where DrawVariant would refuse.
        if (State.Stock.Count > 0 && !(State.Variant == Variant.Spider && State.Tableau.Any(p => p.Count == 0))) return "Dica geral: use Espaço para comprar ou distribuir cartas do Monte.";
        if (CanRecycle)
        {
            // Simulates the recycle on a restored copy and suggests it only if the resulting
            // position has not been visited.
            var preview = new Game();
            preview.Restore(State);
            preview.Draw(out _);
            if (!visitedPositions.Contains(PositionKey(preview.State))) return "Dica geral: recomponha o Monte com Espaço.";
        }
        return "Não encontrei sugestão nova sem repetir posições. Você pode explorar alternativas ou desfazer; isso não prova que a partida esteja perdida.";
    }

}
