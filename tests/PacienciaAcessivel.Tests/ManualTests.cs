/*
 * Tests the in-game manual and the variant-choice window through their real WinForms controls.
 * Browse starts a 50 ms timer and then calls Manual.Open. The timer does its work while Open is
 * running: it finds the manual by its title, reads the selected topic and its text, types a search
 * and closes the window, so the results are ready when Open returns. The other tests check that
 * Manual.Attach hands a context to a form's child controls, that every topic key used exists, and
 * that VariantWindow keeps its combo, rules text and result in step.
 */
using PacienciaAcessivel;
using Xunit;

public class ManualTests
{
    /// <summary>
    /// Recursive depth-first walk that yields every descendant control, each one before its own
    /// children; the root itself is not included.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Opens the manual as the program does; a timer reads the list, types the search and closes it.</summary>
    static (string Opened, string Content, string[] Found) Browse(string topic, string query)
    {
        using var voice = new Voice(); using var owner = new Form(); using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        (string, string, string[]) seen = default;
        timer.Tick += (_, _) =>
        {
            // Until the manual window is open, this tick does nothing and the timer fires again;
            // the window is matched by its exact title.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Manual do Paciência Acessível") is not { } manual) return;
            // Stopped first so that no later tick runs this body a second time while the window is
            // closing.
            timer.Stop();
            // The content pane is told apart from the search box as the only read-only TextBox,
            // and the search box by its accessible name.
            var list = All(manual).OfType<ListBox>().Single(); var content = All(manual).OfType<TextBox>().Single(t => t.ReadOnly);
            seen.Item1 = ((HelpTopic)list.SelectedItem!).Key; seen.Item2 = content.Text;
            // The list is read on the next line with no message pumping, so setting the search
            // text has to filter it right away.
            All(manual).OfType<TextBox>().Single(t => t.AccessibleName == "Buscar no manual").Text = query;
            seen.Item3 = list.Items.Cast<HelpTopic>().Select(t => t.Key).ToArray();
            manual.Close();
        };
        // The timer starts before Open so that its ticks are waiting in the message loop that runs
        // while the manual is shown.
        timer.Start(); Manual.Open(owner, voice, topic);
        return seen;
    }

    [Fact]
    public void AttachedWindowHandsItsContextToItsControls()
    {
        using var voice = new Voice(); using var form = new Form(); var child = new Button { Text = "Salvar" }; form.Controls.Add(child);
        Func<bool> hard = () => true;
        // Before Attach the control has no context, so the null here shows the context comes from
        // the window, not the control.
        Assert.Null(Manual.Context(child));
        Manual.Attach(form, voice, "configuracoes", hard);
        var context = Manual.Context(child)!;
        Assert.Same(voice, context.Voice); Assert.Same(hard, context.Hard);
        // The guide text is resolved from the context's topic together with the control's caption
        // and the role "button".
        Assert.StartsWith("Grava todas as opções", ControlGuideText.Resolve(context.Topic, child.Text, "button"));
    }

    [Fact]
    public void ManualOpensAtTheTopicAndSearchNarrowsTheList()
    {
        // Only the updates topic mentions "sha-256", so the search must cut the list down to that
        // one entry.
        var (opened, content, found) = Browse("regras-spider", "sha-256");
        Assert.Equal("regras-spider", opened); Assert.Equal(VariantLessons.Rules(Variant.Spider), content);
        Assert.Equal(["atualizacoes"], found);
    }

    [Fact]
    public void UnknownTopicOpensTheFirstAndSearchIgnoresAccents()
    {
        // An unknown key falls back to the first topic, "proposito". The upper-case, unaccented
        // query still has to match "configuracoes", and the shorter list shows a filter was
        // applied.
        var (opened, _, found) = Browse("inexistente", "CONFIGURACOES");
        Assert.Equal("proposito", opened);
        Assert.Contains("configuracoes", found); Assert.True(found.Length < HelpTopic.All.Length);
    }

    [Fact]
    public void EveryTopicTheCodeOpensExists()
    {
        var keys = HelpTopic.All.Select(t => t.Key).ToList();
        foreach (var key in new[] { "proposito", "modalidades", "niveis", "pilhas", "salvar", "recuperar", "configuracoes", "atualizacoes" }) Assert.Contains(key, keys);
        // Each Variant needs a topic whose key is VariantLessons.Topic and whose text is exactly
        // that variant's rules, so the manual and the variant window show the same words.
        foreach (var v in Enum.GetValues(typeof(Variant)).Cast<Variant>()) Assert.Contains(HelpTopic.All, t => t.Key == VariantLessons.Topic(v) && t.Text == VariantLessons.Rules(v));
    }

    [Fact]
    public void VariantWindowReturnsTheVariantTheComboShows()
    {
        using var voice = new Voice(); using var window = new VariantWindow(Variant.Spider, voice, () => false);
        // Show creates the handles, so the combo's selection events fire when SelectedIndex is set
        // below.
        window.Show();
        var combo = All(window).OfType<ComboBox>().Single(); var rules = All(window).OfType<TextBox>().Single();
        Assert.Equal("Spider", combo.Text); Assert.Equal(VariantLessons.Rules(Variant.Spider), rules.Text);
        // Casting the enum to an index only works if the combo lists the variants in enum order.
        combo.SelectedIndex = (int)Variant.Pyramid;
        Assert.Equal(VariantLessons.Rules(Variant.Pyramid), rules.Text); Assert.Equal("modalidades", Manual.Context(combo)!.Topic);
        // Clicking the "Próximo: nível" button sets both SelectedVariant and an OK DialogResult.
        All(window).OfType<Button>().Single(b => b.Text == "Próximo: nível").PerformClick();
        Assert.Equal(Variant.Pyramid, window.SelectedVariant); Assert.Equal(DialogResult.OK, window.DialogResult);
    }
}
