/*
 * Tracks which pile and which card a keyboard user is on, and turns that position into spoken
 * Portuguese text. CardNavigation holds the current pile, the piles active for the game's variant,
 * and a remembered card index per pile. Most methods that take a Game first call Sync, so a
 * variant change sends focus back to the first active pile. CardIndex is the single place that
 * checks and rewrites the remembered index, and MoveCard, SelectionCount and Description all read
 * focus through it. CardPileList is the list control that passes unmodified arrow, Home and End
 * keys to this navigation instead of moving its own selection.
 */
namespace PacienciaAcessivel;

public sealed class CardNavigation
{
    /// <summary>
    /// Only column piles read their entry back; FocusCard may store an entry for other piles, but
    /// CardIndex ignores it.
    /// </summary>
    private readonly Dictionary<Pile, int> remembered = [];
    /// <summary>
    /// Starts from a default Snapshot so MovePile and Current work before any game has been synced.
    /// </summary>
    private IReadOnlyList<Pile> active = VariantRules.ActivePiles(new Snapshot());
    public Pile Current { get; private set; } = Pile.Stock;

    private void Sync(Game game)
    {
        active = game.ActivePiles;
        // Assumes the active list is never empty, because active[0] is taken whenever focus must
        // fall back.
        if (!active.Contains(Current)) Current = active[0];
    }

    public void Reset(Game? game = default)
    {
        remembered.Clear();
        active = game?.ActivePiles ?? VariantRules.ActivePiles(new Snapshot());
        Current = active[0];
    }

    public void FocusPile(Pile pile)
    {
        // Only the enum value is checked; a pile outside the active list is kept until the next
        // Sync replaces it with the first active pile.
        if (!Enum.IsDefined(pile)) throw new ArgumentOutOfRangeException(nameof(pile));
        Current = pile;
    }

    public bool MovePile(int direction)
    {
        // Uses the active list from the last sync, not the game; if Current is missing from it,
        // the step counts from position 0.
        var index = active.ToList().IndexOf(Current);
        if (index < 0) index = 0;
        // Only the sign of direction matters and the ends clamp: with 4 active piles and Current
        // at index 3, direction 5 stays at index 3 and the method returns false.
        var target = active[Math.Clamp(index + Math.Sign(direction), 0, active.Count - 1)];
        var changed = target != Current;
        Current = target;
        return changed;
    }

    public int CardIndex(Game game) => CardIndex(game, Current);

    public int CardIndex(Game game, Pile pile)
    {
        Sync(game);
        if (!active.Contains(pile)) return -1;
        var cards = game.Cards(pile);
        // A result of -1 means no card on this pile can take focus; callers treat it as nothing
        // selectable.
        if (pile == Pile.Stock || cards.Count == 0) return -1;
        if (!VariantRules.IsColumn(pile)) return cards[^1].FaceUp ? cards.Count - 1 : -1;
        var firstOpen = cards.FindIndex(c => c.FaceUp);
        if (firstOpen < 0) return -1;
        var recalled = remembered.GetValueOrDefault(pile, -1);
        // A missing memory reads as -1, which is below any firstOpen, so it lands on the top card;
        // otherwise the memory is clamped into the open run and written back. With 6 cards and
        // firstOpen 3: no memory gives 5, a memory of 9 gives 5, and a memory of 4 stays 4.
        return remembered[pile] = recalled < firstOpen ? cards.Count - 1 : Math.Clamp(recalled, firstOpen, cards.Count - 1);
    }

    public bool FocusCard(Game game, int index)
    {
        Sync(game);
        var cards = game.Cards(Current);
        // Non-column piles accept only their top card, so only a column can hold focus below the
        // top.
        if (index < 0 || index >= cards.Count || !cards[index].FaceUp || Current == Pile.Stock || !VariantRules.IsColumn(Current) && index != cards.Count - 1) return false;
        remembered[Current] = index;
        return true;
    }

    public bool MoveCard(Game game, int direction)
    {
        Sync(game);
        if (VariantRules.IsNode(Current))
        {
            // Node piles are numbered from Pile.P0, so n is the node's position from 0 to 27.
            var n = Current - Pile.P0;
            // Forward takes the first child of this node. Backward scans all 28 positions for
            // nodes that list n as a child, so when two parents exist the lower-numbered one wins.
            var options = direction > 0
                ? VariantRules.Children(game.State.Variant, n)
                : Enumerable.Range(0, 28).Where(i => VariantRules.Children(game.State.Variant, i).Contains(n)).ToArray();
            if (options.Length == 0) return false;
            Current = Pile.P0 + options[0];
            return true;
        }
        var index = CardIndex(game);
        // Non-column piles expose only the top card, so there is nothing to step through.
        if (index < 0 || !VariantRules.IsColumn(Current)) return false;
        var cards = game.Cards(Current);
        var first = cards.FindIndex(c => c.FaceUp);
        var target = Math.Clamp(index + Math.Sign(direction), first, cards.Count - 1);
        remembered[Current] = target;
        return target != index;
    }

    public void Edge(Game game, bool last)
    {
        Sync(game);
        var cards = game.Cards(Current);
        // If no card is face up, FindIndex stores -1, which CardIndex later reads as no memory.
        if (VariantRules.IsColumn(Current) && cards.Count > 0) remembered[Current] = last ? cards.Count - 1 : cards.FindIndex(c => c.FaceUp);
    }

    public int SelectionCount(Game game)
    {
        var i = CardIndex(game);
        if (i < 0 || !game.IsAvailable(Current)) return 0;
        // In Golf only the top card of a column can be played, so focus deeper in the column
        // selects nothing.
        if (game.State.Variant == Variant.Golf) return i == game.Cards(Current).Count - 1 ? 1 : 0;
        // A column selection runs from the focused card up to the top: 7 cards with focus at index
        // 4 select 3.
        return !VariantRules.IsColumn(Current) ? 1 : game.Cards(Current).Count - i;
    }

    public string Description(Game game, Pile pile)
    {
        Sync(game);
        var cards = game.Cards(pile);
        var label = game.LabelFor(pile);
        if (pile == Pile.Stock) return $"Monte, {cards.Count} cartas fechadas. Espaço compra ou distribui conforme a modalidade.";
        if (cards.Count == 0) return label + ", vazio.";
        var index = CardIndex(game, pile);
        // Covers inactive piles, a face-down top on a non-column pile, and columns with no open
        // card.
        if (index < 0) return label + ", carta fechada e coberta.";
        if (VariantRules.IsNode(pile)) return $"{label}: {cards[index].Name}, {(game.IsAvailable(pile) ? "livre para jogar." : "coberta; retire primeiro as duas cartas logo abaixo.")}";
        if (!VariantRules.IsColumn(pile)) return $"{label}, {cards[index].Name} no topo, {cards.Count} cartas. " +
            (game.State.Variant == Variant.Spider ? "Sequência concluída; somente consulta." : "Só o topo está disponível.");
        var firstOpen = cards.FindIndex(c => c.FaceUp);
        var open = cards.Count - firstOpen;
        // Position is counted among open cards from 1; for example, firstOpen 2 and index 4 give
        // card 3 of 5 open.
        var selected = index - firstOpen + 1;
        // remaining counts the focused card itself: with 7 cards and index 4 it is 3, so the text
        // mentions the 2 cards above.
        var remaining = cards.Count - index;
        var action = game.State.Variant == Variant.Golf
            ? remaining == 1 ? "Enter joga esta carta sobre o descarte, se o valor for vizinho." : "Carta coberta: só o topo pode ser jogado."
            : remaining == 1 ? "Enter seleciona uma carta." : $"Enter seleciona esta carta e as {remaining - 1} cartas sobre ela.";
        return $"{label}. {cards[index].Name}, carta aberta {selected} de {open}. {firstOpen} cartas fechadas. {action}";
    }
}

public sealed class CardPileList : ListBox
{
    public event Action<Keys>? NavigationKey;
    private static bool Navigation(Keys data) => data is Keys.Left or Keys.Up or Keys.Right or Keys.Down or Keys.Home or Keys.End;
    /// <summary>
    /// Without this, WinForms treats arrows, Home and End as dialog navigation keys, and OnKeyDown
    /// would not see them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => Navigation(keyData) || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Modifiers == Keys.None && Navigation(e.KeyCode))
        {
            NavigationKey?.Invoke(e.KeyCode);
            // Marking the key handled and suppressed keeps the ListBox from also moving its own
            // selection; keys held with Ctrl, Shift or Alt fall through to the base behaviour.
            e.Handled = e.SuppressKeyPress = true;
        }
        else base.OnKeyDown(e);
    }
}
