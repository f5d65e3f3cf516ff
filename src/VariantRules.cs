namespace PacienciaAcessivel;

/// <summary>
/// The rules table of the seven variants: which piles each one uses, in walking order, where a
/// pile's cards live in a snapshot, and how the Pyramid and TriPeaks nodes cover each other.
/// </summary>
public static class VariantRules
{
    private static Pile[] Range(Pile first, int count) => Enumerable.Range((int)first, count).Select(i => (Pile)i).ToArray();
    private static readonly Pile[] Columns = [.. Range(Pile.T1, 7), .. Range(Pile.T8, 3)];
    private static readonly Pile[] Foundations = [.. Range(Pile.Foundation1, 4), .. Range(Pile.Foundation5, 4)];
    private static readonly Pile[] Cells = Range(Pile.Cell1, 4);
    private static readonly Pile[] Nodes = Range(Pile.P0, 28);
    private static readonly Dictionary<Variant, Pile[]> Active = new()
    {
        [Variant.Klondike] = [Pile.Stock, Pile.Waste, .. Foundations.Take(4), .. Columns.Take(7)],
        [Variant.Spider] = [Pile.Stock, .. Foundations, .. Columns],
        [Variant.FreeCell] = [.. Cells, .. Foundations.Take(4), .. Columns.Take(8)],
        [Variant.Pyramid] = [Pile.Stock, Pile.Waste, .. Nodes],
        [Variant.TriPeaks] = [Pile.Stock, Pile.Waste, .. Nodes],
        [Variant.Yukon] = [.. Foundations.Take(4), .. Columns.Take(7)],
        [Variant.Golf] = [Pile.Stock, Pile.Waste, .. Columns.Take(7)],
    };
    /// <summary>First node of each TriPeaks row; the rows hold 3, 6, 9 and 10 cards.</summary>
    private static readonly int[] PeakRows = [0, 3, 9, 18, 28];

    public static string Name(Variant v) => v == Variant.Pyramid ? "Pirâmide" : v.ToString();
    public static int ColumnCount(Variant v) => v switch { Variant.Spider => 10, Variant.FreeCell => 8, Variant.Klondike or Variant.Yukon or Variant.Golf => 7, _ => 0 };
    public static bool HasNodes(Variant v) => v is Variant.Pyramid or Variant.TriPeaks;
    public static IReadOnlyList<Pile> ActivePiles(Snapshot s) => Active[s.Variant];

    public static bool IsColumn(Pile p) => Array.IndexOf(Columns, p) >= 0;
    public static bool IsFoundation(Pile p) => Array.IndexOf(Foundations, p) >= 0;
    public static bool IsCell(Pile p) => p is >= Pile.Cell1 and <= Pile.Cell4;
    public static bool IsNode(Pile p) => p is >= Pile.P0 and <= Pile.P27;

    /// <summary>The live list that Game.Move edits; a pile the snapshot doesn't hold gives an empty list.</summary>
    public static List<Card> Cards(Snapshot s, Pile p)
    {
        static List<Card> At(List<Card>[] piles, int i) => i >= 0 && i < piles.Length ? piles[i] : [];
        return p switch
        {
            Pile.Stock => s.Stock,
            Pile.Waste => s.Waste,
            _ when IsColumn(p) => At(s.Tableau, Array.IndexOf(Columns, p)),
            _ when IsFoundation(p) => At(s.Foundation, Array.IndexOf(Foundations, p)),
            _ when IsCell(p) => At(s.Cells, p - Pile.Cell1),
            _ when IsNode(p) => At(s.Nodes, p - Pile.P0),
            _ => []
        };
    }

    /// <summary>Game.Label for every pile but the nodes, which are named by row and place from 1.</summary>
    public static string Label(Snapshot s, Pile p)
    {
        if (!IsNode(p)) return Game.Label(p);
        var (row, place) = Position(s.Variant, p - Pile.P0);
        return $"{(s.Variant == Variant.TriPeaks ? "Picos" : "Pirâmide")}, fileira {row + 1}, carta {place + 1}";
    }

    private static (int Row, int Place) Position(Variant v, int n)
    {
        var row = 0;
        if (v == Variant.TriPeaks) while (PeakRows[row + 1] <= n) row++;
        else while ((row + 1) * (row + 2) / 2 <= n) row++;
        return (row, n - (v == Variant.TriPeaks ? PeakRows[row] : row * (row + 1) / 2));
    }

    /// <summary>The nodes of the next row that lie over node n, in order; the base row has none.</summary>
    public static int[] Children(Variant v, int n)
    {
        if (!HasNodes(v) || n < 0 || n > 27) return [];
        var (row, k) = Position(v, n);
        if (v == Variant.Pyramid) return row == 6 ? [] : [(row + 1) * (row + 2) / 2 + k, (row + 1) * (row + 2) / 2 + k + 1];
        var first = row switch { 0 => 2 * k, 1 => k + k / 2, 2 => k, _ => -1 };
        return first < 0 ? [] : [PeakRows[row + 1] + first, PeakRows[row + 1] + first + 1];
    }

    public static bool Uncovered(Snapshot s, int i) => Children(s.Variant, i).All(c => s.Nodes[c].Count == 0);

    /// <summary>Ranks one apart; with wrap, Ace and King touch too.</summary>
    public static bool Adjacent(int a, int b, bool wrap) => Math.Abs(a - b) == 1 || wrap && Math.Abs(a - b) == 12;
}
