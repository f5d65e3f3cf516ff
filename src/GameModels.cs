/*
 * Holds the game's data types: an immutable Card, a mutable Snapshot with every pile and counter
 * of a game, and a MoveHint describing a suggested move. Snapshot.Clone makes an independent copy
 * by a JSON round trip.
 */
namespace PacienciaAcessivel;
public readonly record struct Card(int Rank, int Suit, bool FaceUp, int Deck = 0)
{
    /// <summary>
    /// Suit 1 is ouros and suit 2 is copas in the name and symbol arrays, so only these count as
    /// red.
    /// </summary>
    public bool Red => Suit is 1 or 2;
    /// <summary>
    /// Rank 12 and Suit 2 give "Dama de copas"; ranks 2 to 10 print as digits, and a Suit outside 0
    /// to 3 throws on the array index.
    /// </summary>
    public string Name => (Rank switch { 1 => "Ás", 11 => "Valete", 12 => "Dama", 13 => "Rei", _ => Rank.ToString() }) + " de " + new[] { "paus", "ouros", "copas", "espadas" }[Suit];
    public string Symbol => new[] { "♣", "♦", "♥", "♠" }[Suit];
}
public sealed class Snapshot
{
    public List<Card>[] Cells { get; set; } = Enumerable.Range(0, 4).Select(_ => new List<Card>()).ToArray();
    public List<Card>[] Nodes { get; set; } = Array.Empty<List<Card>>();
    public List<Card> Removed { get; set; } = new();
    public int SpiderSuits { get; set; } = 1;
    public string PlayerName { get; set; } = "Jogador";
    public List<Card> Stock { get; set; } = new();
    public List<Card> Waste { get; set; } = new();
    public List<Card>[] Tableau { get; set; } = Enumerable.Range(0, 7).Select(_ => new List<Card>()).ToArray();
    public List<Card>[] Foundation { get; set; } = Enumerable.Range(0, 4).Select(_ => new List<Card>()).ToArray();
    public Variant Variant { get; set; }
    public Level Level { get; set; }
    public DateTime Started { get; set; } = DateTime.Now;
    public int Passes { get; set; }
    public int Moves { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// Serializing then deserializing builds new lists, so changing the clone never alters this
    /// snapshot; only public properties are carried over.
    /// </summary>
    public Snapshot Clone() => System.Text.Json.JsonSerializer.Deserialize<Snapshot>(System.Text.Json.JsonSerializer.Serialize(this))!;
}
public readonly record struct MoveHint(Pile From, Pile To, int Count, Card First, string Reason);
