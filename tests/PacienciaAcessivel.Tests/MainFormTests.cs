using PacienciaAcessivel;
using Xunit;

// Windows Forms under Mono starts its display layer once per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainFormTests
{
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void MainWindowHoldsItsHomeMenu()
    {
        using var form = new MainForm();
        var buttons = All(form).OfType<Button>().Select(b => b.AccessibleName).ToList();
        Assert.Equal("Paciência Acessível 2.0.1", form.Text);
        foreach (var name in new[] { "Novo jogo", "Recuperar jogo salvo", "Opções", "Ajuda", "Sair" }) Assert.Contains(name, buttons);
    }
}
