namespace PacienciaAcessivel;
// PLACEHOLDER - replaced by the Board helper
public sealed class Board : Control
{
    public Snapshot? State { get; set; }
    public Pile? SelectedSource { get; set; }
    public Pile FocusedPile { get; set; }
    public int FocusedCardIndex { get; set; }
    public int SelectedCardIndex { get; set; } = -1;
    public event Action<Pile, int?>? PileClicked;
    public event Action<Pile, int, Pile>? CardDropped;
}
