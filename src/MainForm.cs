/*
 * Runs the main window of an accessible solitaire game. It switches between a home screen and a
 * game panel; the game panel holds a drawn board, a list box of piles and action buttons.
 * Keyboard, mouse, menu and button input all go to one shared Game object, and each result is
 * redrawn and announced through speech, status labels and sound cues. A move takes two steps: the
 * first Enter or click records a source pile and card count, and the second names a destination
 * and calls game.Move. A dirty flag tracks unsaved progress, and MayReplace checks it before new
 * game, recover, return home, close or installing an update.
 */
using System.Net.Http;

namespace PacienciaAcessivel;

public sealed class MainForm : Form
{
    /// <summary>
    /// game holds the live match and its rules. storage saves labelled snapshots and, through
    /// RecoverAndDelete, removes a saved game from the store as it is loaded.
    /// </summary>
    private readonly Game game = new(); private readonly Storage storage = new();
    /// <summary>
    /// preferences is not readonly because Configure replaces it with the settings dialog's result.
    /// </summary>
    private readonly Voice voice = new(); private readonly Audio audio = new(); private Preferences preferences = Preferences.Load();
    private readonly Board board = new() { Dock = DockStyle.Fill, MinimumSize = new Size(520, 430) };
    /// <summary>
    /// Each entry in piles is the spoken description of the pile at the same index in
    /// game.ActivePiles, so a list index can be used directly as a pile index.
    /// </summary>
    private readonly CardPileList piles = new() { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("Segoe UI", 10F) };
    /// <summary>
    /// status shows the player, variant, level, move count, score and the last message. Announce
    /// calls its Notify when native speech is off.
    /// </summary>
    private readonly NotificationLabel status = new() { Dock = DockStyle.Fill, AutoSize = false, AccessibleRole = AccessibleRole.StatusBar };
    /// <summary>
    /// These menu items are created in BuildMenu, which the constructor calls before
    /// UpdateAssistance reads them. They are kept so their Enabled state can follow the level.
    /// </summary>
    private ToolStripMenuItem hintMenu; private ToolStripMenuItem contextMenu; private ToolStripMenuItem lessonMenu;
    /// <summary>
    /// navigation is the keyboard cursor (current pile and card). selectedCount and
    /// selectedCardIndex describe the group picked as a move source, with 0 and -1 meaning none,
    /// and they are reset together with selectedSource.
    /// </summary>
    private readonly CardNavigation navigation = new(); private int selectedCount = 0; private int selectedCardIndex = -1;
    /// <summary>
    /// dirty marks unsaved changes. refreshingPiles stops SelectedIndexChanged from reacting while
    /// the list is rewritten in code. closingApproved lets FormClosing skip the save prompt once it
    /// has already been answered or an installer has been launched.
    /// </summary>
    private bool dirty; private bool refreshingPiles; private bool closingApproved;
    private readonly CheckBox speak = new() { Text = "Fala nativa SAPI", Checked = true, AutoSize = true };
    private readonly CheckBox sounds = new() { Text = "Sons", Checked = true, AutoSize = true };
    /// <summary>
    /// selectedSource is null while no move source is picked. current is the level of the match in
    /// memory.
    /// </summary>
    private Pile? selectedSource; private Level current;
    /// <summary>
    /// Set while Configure copies new preferences into the checkboxes, so their CheckedChanged
    /// handlers do not save again. The speak handler returns at once; the sounds handler still
    /// applies audio and speaks.
    /// </summary>
    private bool applyingPreferences;
    /// <summary>
    /// Stops a second update check from starting while one is still awaiting the server.
    /// </summary>
    private bool checkingUpdates;
    private readonly Panel home = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        BackColor = Color.FromArgb(242, 246, 243)
    };
    private readonly TableLayoutPanel gamePanel;
    private Button firstHome;
    private Button continueHome;
    /// <summary>
    /// MaximumSize with height 0 lets the label wrap at 520 pixels and grow to any height.
    /// </summary>
    private readonly NotificationLabel homeStatus = new()
    {
        AutoSize = true,
        MaximumSize = new Size(520, 0),
        AccessibleRole = AccessibleRole.StatusBar
    };
    /// <summary>
    /// False until NewGame or Recover succeeds. Most actions check it first and announce a prompt
    /// instead of touching game.
    /// </summary>
    private bool hasGame;
    /// <summary>
    /// Mirrors preferences.GuidedHelp and feeds ContextHelpEnabled, which ControlGuidance reads
    /// through a delegate.
    /// </summary>
    private bool guidedSession;
    /// <summary>
    /// Assigned later in the constructor. It is registered as an application message filter there
    /// and removed again in FormClosed.
    /// </summary>
    private AccessibilityShortcuts shortcuts = null!;
    private ToolStripMenuItem speechMenu;
    private ToolStripMenuItem guidedMenu;
    /// <summary>
    /// Preferences and screen-reader detection are applied before any handler is attached. Because
    /// of that, setting speak.Checked and sounds.Checked here does not trigger their save logic.
    /// </summary>
    public MainForm()
    {
        Text = "Paciência Acessível 2.0.1"; MinimumSize = new Size(1050, 720); Size = new Size(1250, 820);
        StartPosition = FormStartPosition.CenterScreen; KeyPreview = true; Font = new Font("Segoe UI", 10F);
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "paciencia.ico"); if (File.Exists(icon)) Icon = new Icon(icon);
        AutoScaleMode = AutoScaleMode.Dpi;
        voice.SuppressedForReader = AccessibilitySession.ScreenReaderActive();
        // InitialSpeech combines the stored speech preference with whether a screen reader was
        // detected. The result decides the initial checkbox state.
        speak.Checked = AccessibilitySession.InitialSpeech(preferences.Speak, voice.SuppressedForReader);
        sounds.Checked = preferences.Sounds;
        guidedSession = preferences.GuidedHelp;
        voice.Configure(preferences); audio.Enabled = sounds.Checked;
        // ControlGuidance receives a delegate rather than a value, so later changes to
        // guidedSession or level take effect without calling Configure again.
        ControlGuidance.Configure(voice, () => ContextHelpEnabled);
        var menu = BuildMenu(); MainMenuStrip = menu; Controls.Add(menu);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8), AutoScroll = true }; gamePanel = panel;
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 93F)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 7F));
        // The fill panel is pushed behind the menu, and its top padding is the menu height plus 8
        // so the board is not hidden under the menu strip.
        Controls.Add(panel); panel.BringToFront(); menu.BringToFront(); panel.Padding = new Padding(8, menu.PreferredSize.Height + 8, 8, 8);
        panel.Controls.Add(board, 0, 0);
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.Controls.Add(new Label { Text = "Esquerda/direita: pilhas. Cima/baixo: cartas. Enter: selecionar.", AutoSize = true }, 0, 0);
        right.Controls.Add(piles, 0, 1);
        // Ignores changes made during RefreshPileList and the -1 "no selection" index. It speaks
        // the pile only when the list itself has focus, so changes caused by board clicks are not
        // announced twice.
        piles.SelectedIndexChanged += (_, _) => { if (refreshingPiles || piles.SelectedIndex < 0) return; navigation.FocusPile(game.ActivePiles[piles.SelectedIndex]); UpdateCardCursor(); if (piles.Focused) voice.Say(navigation.Description(game, navigation.Current)); };
        piles.NavigationKey += NavigateCards;
        piles.DoubleClick += (_, _) => SelectPile();
        // A board click moves the cursor and then acts exactly like pressing Enter on the list. If
        // a card index was clicked but navigation rejects it, nothing happens.
        board.PileClicked += (pile, index) =>
        {
            navigation.FocusPile(pile);
            if (index is int value && !navigation.FocusCard(game, value)) return;
            RefreshPileList(); piles.Focus(); SelectPile();
        };
        // A drag is validated first. It is then replayed as two Enter presses: one on the dragged
        // card as source, and one on the destination. The second press runs only if the first left
        // a source selected; piles that act immediately clear nothing to continue with.
        board.CardDropped += (source, index, destination) =>
        {
            if (!hasGame || !MouseMoves.CanDrop(game, source, index, destination))
            { audio.Play(Cue.Invalid); Announce("Não é possível mover essa carta ou grupo para esse destino. Nenhuma carta foi movida.", false); return; }
            // Any earlier keyboard selection is dropped so that the dragged card becomes the
            // source.
            if (selectedSource is not null) CancelSelection(); navigation.FocusPile(source); navigation.FocusCard(game, index); RefreshPileList(); SelectPile();
            if (selectedSource is not null) { navigation.FocusPile(destination); RefreshPileList(); SelectPile(); }
            piles.Focus();
        };
        piles.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { SelectPile(); e.Handled = e.SuppressKeyPress = true; } };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        Add(actions, "Selecionar origem/destino", SelectPile); Add(actions, "Comprar (Espaço)", Buy);
        // The Name lets SetHint find this button anywhere in the control tree when the level
        // changes.
        var hint = new Button { Text = "Dica (F7)", AutoSize = true, Name = "HintButton" };
        hint.Click += (_, _) => Hint(); actions.Controls.Add(hint); Add(actions, "Desfazer (Ctrl+Z)", Undo);
        Add(actions, "Salvar (Ctrl+S)", Save); Add(actions, "Recuperar (Ctrl+O)", Recover); Add(actions, "Ajuda (F1)", Help);
        right.Controls.Add(actions, 0, 2);
        var sound = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true }; sound.Controls.Add(speak); sound.Controls.Add(sounds);
        // A manual change clears the screen-reader suppression, then enables or disables speech
        // and saves the choice. It does nothing while Configure is applying preferences.
        speak.CheckedChanged += (_, _) => { if (applyingPreferences) return; voice.SuppressedForReader = false; voice.Enabled = speak.Checked; preferences.Speak = speak.Checked; SavePreferences(); UpdateAccessibilityMenus(); voice.Say("Fala nativa ativada."); };
        // Unchecking stops any cue that is playing. Saving is skipped only while preferences are
        // being applied.
        sounds.CheckedChanged += (_, _) => { audio.Enabled = sounds.Checked; if (!sounds.Checked) audio.Stop(); voice.Say(sounds.Checked ? "Sons, marcado" : "Sons, desmarcado"); if (!applyingPreferences) { preferences.Sounds = sounds.Checked; SavePreferences(); } };
        right.Controls.Add(sound, 0, 3);
        panel.Controls.Add(right, 1, 0); panel.Controls.Add(status, 0, 1); panel.SetColumnSpan(status, 2);
        // Cleanup runs in FormClosed, after closing can no longer be cancelled.
        KeyDown += OnHotkey; FormClosed += (_, _) => { Application.RemoveMessageFilter(shortcuts); ControlGuidance.Stop(); audio.Dispose(); voice.Dispose(); };
        // Asks to save unless closing was already approved. The approval is kept so a later close
        // skips the question.
        FormClosing += (_, e) => { if (!closingApproved) { e.Cancel = !MayReplace("Sair do jogo"); closingApproved = !e.Cancel; } };
        Manual.Configure(this, voice, "proposito", () => GameHelpBlocked);
        // Marking the event handled stops the default help behaviour, so F1 opens the manual
        // topics.
        HelpRequested += (_, e) => { e.Handled = true; Help(); };
        piles.AccessibleName = "Pilhas do jogo"; Manual.SpeakFocus(piles, voice); Manual.SpeakFocus(actions, voice); Manual.SpeakFocus(sound, voice);
        var logo = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"); if (File.Exists(logo))
        { var pic = new PictureBox { Height = 65, Width = 110, SizeMode = PictureBoxSizeMode.Zoom, ImageLocation = logo, AccessibleName = "Logotipo do Paciência Acessível", TabStop = false }; sound.Controls.Add(pic); }
        // BuildHome adds the home panel on top. The game panel stays hidden until ShowGame finds a
        // match in memory.
        BuildHome(); gamePanel.Visible = false;
        // The F2 and F4 shortcuts are caught by this application-wide filter rather than by menu
        // ShortcutKeys. ToggleSpeech and ToggleGuidedHelp therefore also run while a dialog such
        // as SettingsWindow is active.
        shortcuts = new AccessibilityShortcuts(ToggleSpeech, ToggleGuidedHelp); Application.AddMessageFilter(shortcuts);
        // Must follow BuildMenu, since both methods write to menu items created there.
        UpdateAssistance(); UpdateAccessibilityMenus();
        // The automatic update check runs only after the window is visible and the welcome has
        // been announced. It stays silent unless a newer version is found.
        Shown += async (_, _) =>
        {
            firstHome.Focus();
            Announce(voice.SuppressedForReader
                ? "Menu inicial. Leitor de telas detectado; fala nativa desativada nesta abertura. F2 permite ativá-la manualmente."
                : "Bem-vindo ao Paciência Acessível. Menu inicial.");
            if (preferences.CheckUpdates)
                await CheckUpdates(true);
        };
    }
    /// <summary>
    /// The accessible name is set to the visible text so screen readers read each action button the
    /// same way.
    /// </summary>
    private static void Add(FlowLayoutPanel panel, string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(3), AccessibleName = text };
        button.Click += (_, _) => action(); panel.Controls.Add(button);
    }
    private MenuStrip BuildMenu()
    {
        var strip = new MenuStrip();
        var gameMenu = new ToolStripMenuItem("&Jogo"); gameMenu.DropDownItems.Add(new ToolStripMenuItem("&Novo jogo", null, (_, _) => RequestNewGame()) { ShortcutKeys = Keys.Control | Keys.N });
        var newLevel = new ToolStripMenuItem("Novo jogo em outro nível");
        // Each level enum value gets an item labelled with its name. The level is passed to
        // RequestNewGame as the preselected choice in the level dialog.
        foreach (var level in Enum.GetValues<Level>()) { var item = new ToolStripMenuItem(level.ToString()); item.Click += (_, _) => RequestNewGame(level); newLevel.DropDownItems.Add(item); }
        gameMenu.DropDownItems.Add(newLevel);
        gameMenu.DropDownItems.Add(new ToolStripMenuItem("Salvar", null, (_, _) => Save()) { ShortcutKeys = Keys.Control | Keys.S });
        gameMenu.DropDownItems.Add(new ToolStripMenuItem("Recuperar", null, (_, _) => Recover()) { ShortcutKeys = Keys.Control | Keys.O });
        gameMenu.DropDownItems.Add(new ToolStripMenuItem("Menu inicial", null, (_, _) => ShowHome()) { ShortcutKeys = Keys.Control | Keys.M });
        gameMenu.DropDownItems.Add(new ToolStripMenuItem("Voltar à partida", null, (_, _) => ShowGame()) { ShortcutKeys = Keys.Control | Keys.G });
        gameMenu.DropDownItems.Add(new ToolStripMenuItem("Sair", null, (_, _) => Close()));
        var moves = new ToolStripMenuItem("&Jogadas"); moves.DropDownItems.Add(new ToolStripMenuItem("Comprar cartas", null, (_, _) => Buy()));
        moves.DropDownItems.Add(new ToolStripMenuItem("Desfazer", null, (_, _) => Undo()) { ShortcutKeys = Keys.Control | Keys.Z });
        hintMenu = new ToolStripMenuItem("Dica", null, (_, _) => Hint()) { ShortcutKeys = Keys.F7 };
        moves.DropDownItems.Add(hintMenu);
        var help = new ToolStripMenuItem("&Ajuda");
        // With a game in memory, this opens the rules topic for the current variant; otherwise it
        // opens the general modalities topic.
        help.DropDownItems.Add(new ToolStripMenuItem("Regras da modalidade atual", null, (_, _) => Manual.Open(this, voice, hasGame ? VariantLessons.Topic(game.State.Variant) : "modalidades")));
        help.DropDownItems.Add(new ToolStripMenuItem("Manual por tópicos", null, (_, _) => Help()) { ShortcutKeys = Keys.F1 });
        contextMenu = new ToolStripMenuItem("Ajuda do jogo: situação atual", null, (_, _) => GuidedHelp());
        lessonMenu = new ToolStripMenuItem("Aula inicial", null, (_, _) => Introduction());
        help.DropDownItems.Add(contextMenu); help.DropDownItems.Add(lessonMenu);
        help.DropDownItems.Add(new ToolStripMenuItem("Sobre", null, (_, _) => AppDialogs.Show(this, "Paciência Acessível 2.0.1\nColeção de sete modalidades para Windows, com interface acessível, voz nativa e SQLite.\nAutor: Marta Ribeiro.\nSite: https://www.autora.example/\nBlog: https://blog.autora.example/\nCréditos e contrato disponíveis no manual F1.", "Sobre")));
        help.DropDownItems.Add(new ToolStripMenuItem("Procurar atualizações", null, async (_, _) => await CheckUpdates(false)));
        var settings = new ToolStripMenuItem("&Configurações");
        settings.DropDownItems.Add(new ToolStripMenuItem("Preferências gerais e fala", null, (_, _) => Configure()));
        // ShortcutKeyDisplayString only shows F2 and F4; the keys themselves are handled by the
        // AccessibilityShortcuts filter.
        speechMenu = new ToolStripMenuItem("Fala nativa", null, (_, _) => ToggleSpeech()) { ShortcutKeyDisplayString = "F2" };
        guidedMenu = new ToolStripMenuItem("Ajuda guiada", null, (_, _) => ToggleGuidedHelp()) { ShortcutKeyDisplayString = "F4" };
        settings.DropDownItems.Add(speechMenu);
        settings.DropDownItems.Add(guidedMenu);
        strip.Items.AddRange(new ToolStripItem[] { gameMenu, moves, settings, help }); return strip;
    }
    /// <summary>
    /// Returns false without changing anything when the user cancels the save question. The steps
    /// are ordered: game.New must run before game.State is read, navigation.Reset needs the new
    /// piles, and ShowGame comes before RefreshView so Announce sees the game panel as visible.
    /// </summary>
    private bool NewGame(Level level, Variant variant)
    {
        if (!MayReplace("Novo jogo")) return false;
        hasGame = true; current = level; game.New(variant, level); game.State.PlayerName = preferences.PlayerName; selectedSource = null; selectedCount = 0; selectedCardIndex = -1; dirty = false; navigation.Reset(game); UpdateAssistance(); ShowGame(); RefreshView("Novo jogo: " + LevelDescription() + "."); audio.Play(Cue.Shuffle);
        // The opening lesson opens only once the window handle exists and only for levels other
        // than Hard.
        if (IsHandleCreated && level != Level.Hard) Introduction(); return true;
    }
    private string LevelDescription() =>
        VariantLessons.Mode(game.State.Variant, current);
    private string PileInfo(Pile pile) =>
        navigation.Description(game, pile);
    /// <summary>
    /// Pending control guidance is cancelled first so it does not talk over the move result. A win
    /// clears dirty, so the finished match never triggers a save prompt.
    /// </summary>
    private void RefreshView(string message, bool success = false)
    {
        ControlGuidance.CancelPending();
        board.State = game.State; board.SelectedSource = selectedSource; board.Invalidate();
        RefreshPileList();
        status.Text = $"Jogador: {game.State.PlayerName}. Modalidade: {VariantRules.Name(game.State.Variant)}. Nível: {current}. Jogadas: {game.State.Moves}. Pontos: {game.State.Score}. {message}";
        Announce(message, success);
        if (game.Won) { dirty = false; audio.Play(Cue.Win); AppDialogs.Show(this, "Parabéns! Você concluiu a partida!", "Vitória"); }
    }
    /// <summary>
    /// Left and Right move between piles, and Up and Down move between cards. Any other key
    /// forwarded by the list calls Edge, with true only for End. The new position is both shown and
    /// spoken.
    /// </summary>
    private void NavigateCards(Keys key)
    {
        ControlGuidance.CancelPending();
        if (!hasGame) return;
        if (key == Keys.Left) navigation.MovePile(-1);
        else if (key == Keys.Right) navigation.MovePile(1);
        else if (key == Keys.Up) navigation.MoveCard(game, -1);
        else if (key == Keys.Down) navigation.MoveCard(game, 1);
        else navigation.Edge(game, key == Keys.End);
        RefreshPileList();
        var text = navigation.Description(game, navigation.Current);
        status.Text = text;
        Announce(text, false);
    }
    /// <summary>
    /// The list is rebuilt only when the pile count changes. Otherwise only entries whose text
    /// differs are replaced. Setting SelectedIndex raises SelectedIndexChanged, which
    /// refreshingPiles silences, and the finally block clears the flag even if a description
    /// throws.
    /// </summary>
    private void RefreshPileList()
    {
        refreshingPiles = true;
        piles.BeginUpdate();
        try
        {
            if (piles.Items.Count != game.ActivePiles.Count)
            {
                piles.Items.Clear();
                foreach (var pile in game.ActivePiles)
                    piles.Items.Add(navigation.Description(game, pile));
            }
            else
            {
                for (var i = 0; i < game.ActivePiles.Count; i++)
                {
                    var item = navigation.Description(game, game.ActivePiles[i]);
                    if (!piles.Items[i].Equals(item)) piles.Items[i] = item;
                }
            }
            // IndexOf gives -1 when the cursor pile is not among the active piles, which clears
            // the list selection.
            piles.SelectedIndex = game.ActivePiles.ToList().IndexOf(navigation.Current);
        }
        finally
        {
            piles.EndUpdate();
            refreshingPiles = false;
        }
        UpdateCardCursor();
    }
    /// <summary>
    /// Copies the keyboard cursor and the pending selection into the board so its highlights match
    /// the list.
    /// </summary>
    private void UpdateCardCursor()
    {
        board.FocusedPile = navigation.Current;
        board.FocusedCardIndex = navigation.CardIndex(game);
        board.SelectedSource = selectedSource;
        board.SelectedCardIndex = selectedCardIndex;
        board.Invalidate();
    }
    /// <summary>
    /// homeStatus always receives the text. When native speech is off, the visible screen's label
    /// is notified instead, so a screen reader can still pick up the message.
    /// </summary>
    private void Announce(string message, bool success = false)
    {
        homeStatus.Text = message;
        if (!voice.Enabled)
        {
            if (home.Visible) homeStatus.Notify(message);
            else status.Notify(message);
        }
        voice.Say(message);
    }
    private void Introduction()
    {
        // Hard with a game in memory shows no lesson. The text joins the variant rules, the level
        // description and a key summary.
        if (GameHelpBlocked) return; var text = VariantLessons.Rules(game.State.Variant) + "\n\n" + VariantLessons.Mode(game.State.Variant, current) + "\n\nEsquerda/direita troca de pilha ou posição; cima/baixo explora cartas abertas da coluna. Enter seleciona carta/grupo e depois destino. Na Pirâmide, Enter escolhe o par e Rei sai sozinho; em TriPeaks/Golf Enter joga diretamente no descarte. Espaço compra ou distribui quando a modalidade tem monte. F1 abre o manual; F2 fala nativa; F4 explica controles; F7 dica. Escape cancela seleção ou volta ao menu.";
        using var dialog = new TextDialog("Aula inicial — " + VariantRules.Name(game.State.Variant), text, voice,
            VariantLessons.Topic(game.State.Variant), () => GameHelpBlocked);
        dialog.ShowDialog(this); Announce("Aula concluída. Explore as pilhas com as setas e pressione F7 para sua primeira dica.");
    }
    private void SelectPile()
    {
        ControlGuidance.CancelPending();
        if (!hasGame) { Announce("Comece ou recupere uma partida primeiro."); return; }
        // The list index is used directly as the index into game.ActivePiles.
        if (piles.SelectedIndex < 0) return; var pile = game.ActivePiles[piles.SelectedIndex];
        if (selectedSource is null)
        {
            // Choosing the stock as a source is treated as a draw.
            if (pile == Pile.Stock) { Buy(); return; }
            // For piles that act in one step, the card is played at once through Activate, without
            // a second destination choice.
            if (game.ImmediateAction(pile))
            {
                // Golf plays only the top card. For a column of 5 cards with the cursor on index
                // 2, 2 is not 4, so the move is refused with advice to press End.
                if (game.State.Variant == Variant.Golf && navigation.CardIndex(game) != game.Cards(pile).Count - 1)
                { Announce("No Golf, só a carta do topo pode ser jogada. End leva ao topo desta coluna."); return; }
                // Face-down cards are counted before and after Activate, so a drop in the count
                // selects the Reveal cue instead of Move.
                var oldHidden = game.State.Nodes.Sum(p => p.Count(c => !c.FaceUp));
                var done = game.Activate(pile, out var message);
                // On Aprendiz, a successful action that does not win the game is followed by the next
                // hint.
                if (done) dirty = true; RefreshView(done && current == Level.Aprendiz && !game.Won ? message + " " + game.Hint() : message, done);
                // No cue plays after a win, because RefreshView already played the win sound.
                if (!game.Won) audio.Play(!done ? Cue.Invalid : game.State.Nodes.Sum(p => p.Count(c => !c.FaceUp)) < oldHidden ? Cue.Reveal : Cue.Move); return;
            }
            if (!game.IsAvailable(pile)) { audio.Play(Cue.Invalid); Announce("Esta posição está vazia, coberta ou é somente para consulta. Escolha uma carta disponível."); return; }
            if (game.Cards(pile).Count == 0) { audio.Play(Cue.Invalid); Announce("Esta pilha está vazia. Escolha uma origem com cartas."); return; }
            // The group size comes from the cursor position, for example the cursor card plus all
            // cards above it. A count below 1 means the cursor card cannot start a move in this
            // variant.
            selectedCount = navigation.SelectionCount(game); selectedCardIndex = navigation.CardIndex(game);
            if (selectedCount < 1)
            {
                audio.Play(Cue.Invalid);
                Announce("Escolha uma carta disponível; nesta modalidade, cartas cobertas ou fora do topo podem não ser jogadas.");
                return;
            }
            audio.Play(Cue.Select);
            selectedSource = pile;
            UpdateCardCursor();
            var selected = game.Cards(pile)[selectedCardIndex];
            // In Pyramid, the message asks for the value that sums to thirteen. A selected rank 5
            // asks for a free card of value 8.
            Announce(
                $"Selecionado: {selected.Name} em {game.LabelFor(pile)}. " +
                (selectedCount == 1
                    ? "Uma carta."
                    : $"Grupo de {selectedCount} cartas, desta até o topo.") +
                (game.State.Variant == Variant.Pyramid
                    ? $" Escolha outra carta livre de valor {13 - selected.Rank} e confirme com Enter para completar treze. Escape cancela."
                    : " Escolha a pilha de destino com esquerda ou direita e confirme com Enter. Escape cancela."), true);
        }
        else
        {
            // Choosing the source pile again cancels the selection instead of trying a move onto
            // itself.
            var source = selectedSource.Value; if (source == pile) { CancelSelection(); return; }
            // Hidden-card and foundation totals are taken before the move so the cue can reflect
            // what changed. The count is copied because selectedCount is reset on success.
            var oldHidden = game.State.Tableau.Concat(game.State.Nodes).Sum(t => t.Count(c => !c.FaceUp)); var oldFoundation = game.State.Foundation.Sum(p => p.Count); var count = selectedCount;
            // After a move, the cursor goes to the first moved card. For example, 3 cards onto a
            // 4-card pile give 7 cards, and the cursor lands on index 4. Cue priority is
            // foundation, then reveal, then plain move.
            if (game.Move(source, pile, selectedCount, out var message)) { dirty = true; selectedSource = null; selectedCount = 0; selectedCardIndex = -1; navigation.FocusCard(game, game.Cards(pile).Count - count); RefreshView(current == Level.Aprendiz && !game.Won ? message + " " + game.Hint() : message, true); if (!game.Won) audio.Play(game.State.Foundation.Sum(p => p.Count) > oldFoundation ? Cue.Foundation : game.State.Tableau.Concat(game.State.Nodes).Sum(t => t.Count(c => !c.FaceUp)) < oldHidden ? Cue.Reveal : Cue.Move); }
            else { audio.Play(Cue.Invalid); Announce(message + " Você pode escolher outro destino ou cancelar pressionando Enter na origem."); }
        }
    }
    private void Buy()
    {
        // Any pending selection is dropped before drawing. On Aprendiz a successful draw is
        // followed by the next hint.
        if (!hasGame) { Announce("Comece ou recupere uma partida primeiro."); return; } selectedSource = null; selectedCount = 0; selectedCardIndex = -1; var ok = game.Draw(out var message); if (ok) dirty = true; RefreshView(ok && current == Level.Aprendiz ? message + " " + game.Hint() : message, ok); audio.Play(ok ? Cue.Draw : Cue.Invalid);
    }
    private void Hint()
    {
        ControlGuidance.CancelPending();
        if (!hasGame) { Announce("Comece ou recupere uma partida primeiro."); return; }
        if (current == Level.Hard) { Announce("Dicas desativadas no nível Hard."); return; }
        // If a group is already selected, the hint is prefixed with a reminder to cancel it first.
        // The hint text still comes from game.Hint.
        var prefix = selectedSource is null ? "" : "Há uma sequência selecionada em " + game.LabelFor(selectedSource.Value) + ". Se quiser iniciar a jogada da dica, cancele antes com Escape. "; audio.Play(Cue.Hint); Announce(prefix + game.Hint(), true);
    }
    private void Undo()
    {
        // A successful undo changes the state, so it also marks the match as unsaved.
        if (!hasGame) { Announce("Nenhuma partida iniciada."); return; } selectedSource = null; selectedCount = 0; selectedCardIndex = -1; var ok = game.Undo(); if (ok) dirty = true; RefreshView(ok ? "Último movimento desfeito." : "Não há movimento para desfazer."); audio.Play(ok ? Cue.Undo : Cue.Invalid);
    }
    private void Save() { TrySave(); }
    /// <summary>
    /// The return value tells MayReplace whether it may continue. A won match returns true without
    /// saving, a cancelled label prompt returns false, and a storage error is shown and returns
    /// false.
    /// </summary>
    private bool TrySave()
    {
        if (!hasGame) { Announce("Nenhuma partida iniciada."); return false; } if (game.Won) { Announce("Partida já concluída."); return true; }
        var label = Prompt("Identificação opcional da partida:", "Salvar partida", "Partida de " + game.State.PlayerName);
        if (label is null) return false; try { storage.Save(game.State, label); dirty = false; audio.Play(Cue.Save); Announce("Partida salva no banco SQLite.", true); return true; }
        catch (Exception ex) { audio.Play(Cue.Invalid); AppDialogs.Show(this, ex.Message, "Erro ao salvar", icon: MessageBoxIcon.Error); return false; }
    }
    private void Recover()
    {
        try
        {
            using var dialog = new SavedGamesDialog(storage, voice, audio, () => GameHelpBlocked);
            // The save question comes only after a saved game is picked, so cancelling the picker
            // never disturbs the current match.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedId is null) return; if (!MayReplace("Recuperar partida")) return;
            // The chosen game is removed from storage as it is loaded. That is why dirty is set to
            // true, so leaving prompts for a new save.
            var snap = storage.RecoverAndDelete(dialog.SelectedId.Value); if (snap is null) { Announce("Partida não encontrada."); return; }
            game.Restore(snap);
            navigation.Reset(game);
            // hasGame must be true before ShowGame, which otherwise refuses to show the panel.
            hasGame = true;
            ShowGame();
            // The level is taken from the restored state, not from the previous match.
            current = game.State.Level; dirty = true; selectedSource = null; selectedCount = 0; selectedCardIndex = -1;
            UpdateAssistance(); audio.Play(Cue.Recover);
            RefreshView("Partida recuperada e retirada do banco de partidas salvas. Salve novamente antes de sair se quiser mantê-la.", true);
        }
        catch (Exception ex) { AppDialogs.Show(this, ex.Message, "Erro ao recuperar", icon: MessageBoxIcon.Error); }
    }
    private void Help()
    {
        Manual.Open(this, voice, "proposito");
    }
    private void GuidedHelp()
    {
        // With no game, guided help falls back to the manual.
        if (!hasGame) { Help(); return; }
        if (GameHelpBlocked) { Announce("Ajuda do jogo indisponível no nível Hard."); return; }
        var state = selectedSource is null ? "Nenhuma origem selecionada." : $"Origem: {game.LabelFor(selectedSource.Value)}, {selectedCount} cartas selecionadas.";
        // The dialog text combines the current selection with game.Hint.
        using var dialog = new TextDialog("Ajuda do jogo: situação atual", state + "\n\n" + game.Hint(), voice, "pilhas", () => GameHelpBlocked); dialog.ShowDialog(this);
    }
    /// <summary>
    /// Clears the selection on the form and on the board, then redraws the cursor and announces the
    /// cancel.
    /// </summary>
    private void CancelSelection() { selectedSource = null; board.SelectedSource = null; board.Invalidate(); selectedCount = 0; selectedCardIndex = -1; UpdateCardCursor(); audio.Play(Cue.Cancel); Announce("Seleção cancelada."); }
    /// <summary>
    /// The hint menu and HintButton are disabled only for Hard. The context-help and lesson items
    /// are disabled only while a Hard match is in memory.
    /// </summary>
    private void UpdateAssistance()
    {
        var hintEnabled = current != Level.Hard;
        hintMenu.Enabled = hintEnabled;
        contextMenu.Enabled = lessonMenu.Enabled = !GameHelpBlocked;
        foreach (Control control in Controls) SetHint(control, hintEnabled);
    }
    /// <summary>
    /// Walks the whole control tree recursively, because the hint button sits inside nested layout
    /// panels.
    /// </summary>
    private static void SetHint(Control control, bool enabled)
    {
        if (control.Name == "HintButton") control.Enabled = enabled;
        foreach (Control child in control.Controls) SetHint(child, enabled);
    }
    /// <summary>
    /// True only with a match in memory at Hard; the dialogs use it to block in-game help.
    /// </summary>
    private bool GameHelpBlocked => hasGame && current == Level.Hard;
    /// <summary>
    /// Guided control help needs the session flag and is suppressed only during a Hard match.
    /// </summary>
    private bool ContextHelpEnabled =>
        guidedSession && (!hasGame || current != Level.Hard);

    /// <summary>
    /// Asks for the variant first and then the level. The level dialog starts on the suggested
    /// level, or on the default from preferences. The delegates returning false keep help available
    /// in both dialogs. LastVariant is saved only after the new game really starts.
    /// </summary>
    private bool RequestNewGame(Level? suggested = null)
    {
        using var variantDialog = new VariantWindow(preferences.LastVariant, voice, () => false);
        if (variantDialog.ShowDialog(this) != DialogResult.OK)
            return false;
        var variant = variantDialog.SelectedVariant;
        using var dialog = new LevelWindow(
            suggested ?? preferences.DefaultLevel,
            voice,
            () => false,
            variant);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return false;
        if (!NewGame(dialog.SelectedLevel, variant))
            return false;
        preferences.LastVariant = variant;
        SavePreferences();
        return true;
    }

    private void Configure()
    {
        // Cancelling the dialog reapplies the stored, unchanged preferences to the voice.
        using var dialog = new SettingsWindow(preferences, voice, () => GameHelpBlocked);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            voice.Configure(preferences);
            return;
        }

        var oldName = preferences.PlayerName;
        preferences = dialog.Result;
        applyingPreferences = true;
        try
        {
            // The speech checkbox stays off while screen-reader suppression is active, even if the
            // preference says to speak.
            speak.Checked = preferences.Speak && !voice.SuppressedForReader;
            sounds.Checked = preferences.Sounds;
        }
        finally
        {
            applyingPreferences = false;
        }

        voice.Configure(preferences);
        audio.Enabled = preferences.Sounds;
        if (!audio.Enabled) audio.Stop();
        // A renamed player marks the match dirty only if it has moves and is not won, since the
        // name is part of the saved state.
        if (hasGame && oldName != preferences.PlayerName)
        {
            game.State.PlayerName = preferences.PlayerName;
            if (game.State.Moves > 0 && !game.Won) dirty = true;
        }
        guidedSession = preferences.GuidedHelp;
        UpdateAssistance();
        UpdateAccessibilityMenus();
        ControlGuidance.Refresh();
        status.Text = hasGame
            ? $"Jogador: {game.State.PlayerName}. Nível atual: {current}. Configurações salvas; o modo predefinido vale nas próximas partidas."
            : "Configurações salvas. Escolha Novo jogo ou Recuperar no menu inicial.";
        Announce(status.Text, true);
    }

    /// <summary>
    /// A manual check reports every outcome. An automatic one stays quiet unless an update exists.
    /// Errors are shown only for manual checks.
    /// </summary>
    private async Task CheckUpdates(bool automatic)
    {
        if (checkingUpdates)
        {
            if (!automatic) Announce("Já há uma verificação de atualização em andamento.");

            return;
        }

        checkingUpdates = true;

        try
        {
            if (!automatic)
                Announce("Consultando atualizações no servidor principal e, se necessário, na Intervox.");

            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PacienciaAcessivel/2.0.1");

            var client = new UpdateClient(http);
            var manifest = await client.Fetch();

            // The window may have closed during the await, so the method stops before using it.
            if (IsDisposed || Disposing)
                return;

            if (!UpdateClient.IsNewer(manifest))
            {
                if (!automatic)
                    AppDialogs.Show(
                        this,
                        "Você já está usando a versão mais recente disponível nos servidores.",
                        "Atualizações");

                return;
            }

            using var dialog = new UpdateWindow(
                client,
                manifest,
                voice,
                () => GameHelpBlocked);

            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.InstallerPath is null)
                return;

            if (!MayReplace("Instalar atualização"))
                return;

            var scopePath = Path.Combine(AppContext.BaseDirectory, "install-scope.txt");

            // Elevation is requested only for a non-portable install whose scope file reads "all"
            // after trimming.
            var requiresAdministrator =
                !AppData.Portable
                && File.Exists(scopePath)
                && File.ReadAllText(scopePath).Trim() == "all";

            var startInfo = new System.Diagnostics.ProcessStartInfo(dialog.InstallerPath)
            {
                UseShellExecute = true,
                Arguments = UpdateClient.InstallArguments(
                    AppContext.BaseDirectory,
                    AppData.Portable,
                    requiresAdministrator)
            };

            if (requiresAdministrator)
                startInfo.Verb = "runas";

            try
            {
                // A null process is treated like any other start failure and reported in the
                // dialog below.
                if (System.Diagnostics.Process.Start(startInfo) == null)
                    throw new IOException("O Windows não iniciou o instalador.");

                // The save question was already answered by MayReplace above, so closing is
                // pre-approved to avoid asking again.
                closingApproved = true;
                Close();
            }

            catch (Exception ex)
            {
                AppDialogs.Show(
                    this,
                    "Não foi possível iniciar a atualização. Se a autorização do Windows foi cancelada, "
                    + "tente novamente quando estiver perto do computador. O jogo continuará aberto.\n\n"
                    + ex.Message
                    + "\n\nInstalador validado: "
                    + dialog.InstallerPath
                    + "\nDownload manual: https://download.autora.example/PacienciaAcessivel-Setup.exe"
                    + "\nAlternativo: https://espelho.example/PacienciaAcessivel-Setup.exe",
                    "Atualização não iniciada");
            }
        }
        catch (Exception ex)
        {
            if (!automatic && !IsDisposed)
                AppDialogs.Show(this, ex.Message, "Não foi possível verificar atualizações");
        }
        finally
        {
            // Cleared in finally so a failed or abandoned check does not block later checks.
            checkingUpdates = false;
        }
    }

    /// <summary>
    /// Save failures are reported in a dialog instead of being thrown, so a toggle keeps working
    /// even when preferences cannot be written.
    /// </summary>
    private void SavePreferences() { try { preferences.Save(); } catch (Exception ex) { AppDialogs.Show(this, "Não foi possível guardar as preferências: " + ex.Message, "Preferências", icon: MessageBoxIcon.Error); } }
    /// <summary>
    /// Returns true when nothing would be lost. From the dialog, No discards and continues, Yes
    /// continues only if TrySave succeeds, and any other result cancels.
    /// </summary>
    private bool MayReplace(string title)
    {
        if (!hasGame || !dirty || game.Won) return true; using var dialog = new DecisionDialog(title, voice, () => GameHelpBlocked); var result = dialog.ShowDialog(this);
        return result == DialogResult.No || (result == DialogResult.Yes && TrySave());
    }
    /// <summary>
    /// KeyPreview lets the form see these keys before the focused control. Escape first cancels a
    /// selection, then leaves the game panel, then closes the window. Space draws only when the
    /// pile list has focus, so buttons still respond to Space normally.
    /// </summary>
    private void OnHotkey(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            if (selectedSource is not null) CancelSelection();
            else if (gamePanel.Visible) ShowHome();
            else Close();
            e.Handled = e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Space && !e.Control && !e.Alt && piles.Focused)
        { Buy(); e.Handled = e.SuppressKeyPress = true; }
    }
    /// <summary>
    /// Returns the entered text, or null if the dialog is cancelled.
    /// </summary>
    private string? Prompt(string label, string title, string defaultValue)
    {
        using var form = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Width = 470, Height = 170, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var text = new TextBox { Left = 15, Top = 48, Width = 420, Text = defaultValue, AccessibleName = label }; form.Controls.Add(new Label { Left = 15, Top = 16, Width = 420, Text = label }); form.Controls.Add(text);
        var ok = new Button { Text = "Salvar", Left = 245, Top = 85, Width = 90, DialogResult = DialogResult.OK }; var cancel = new Button { Text = "Cancelar", Left = 345, Top = 85, Width = 90, DialogResult = DialogResult.Cancel };
        form.Controls.Add(ok); form.Controls.Add(cancel); form.AcceptButton = ok; form.CancelButton = cancel; Manual.Attach(form, voice, "salvar", () => GameHelpBlocked); Manual.SpeakFocus(form, voice); form.Shown += (_, _) => { text.Focus(); text.SelectAll(); }; return form.ShowDialog(this) == DialogResult.OK ? text.Text : null;
    }
    /// <summary>
    /// The home screen is a two-column layout, with the choices on the left and the logo on the
    /// right. It is added to the form and brought to the front.
    /// </summary>
    private void BuildHome()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(32, 50, 32, 25) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));

        var choices = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };
        choices.Controls.Add(new Label { Text = "PACIÊNCIA ACESSÍVEL", AutoSize = true, Font = new Font("Segoe UI", 24F, FontStyle.Bold), ForeColor = Color.FromArgb(13, 88, 63), Margin = new Padding(0, 0, 0, 12) });
        choices.Controls.Add(new Label { Text = "Sete modalidades, uma mesa para todos.\nKlondike, Spider, FreeCell, Pirâmide, TriPeaks, Yukon e Golf.", AutoSize = true, Margin = new Padding(0, 0, 0, 20) });
        // firstHome gets focus whenever the home screen appears. continueHome stays hidden until
        // ShowHome finds a match in memory.
        firstHome = Option("&Novo jogo", () => RequestNewGame());
        Option("&Recuperar jogo salvo", Recover);
        continueHome = Option("&Continuar partida", ShowGame); continueHome.Visible = false;
        Option("&Opções", Configure);
        Option("&Ajuda", Help);
        Option("&Sair", Close);
        choices.Controls.Add(new Label { Text = "F1: manual   F2: fala nativa   F4: ajuda guiada\nF7: dica   Ctrl+M: menu inicial   Ctrl+G: voltar à partida\nVersão 2.0.1", AutoSize = true, Margin = new Padding(0,12,0,10) });
        choices.Controls.Add(homeStatus);

        var logoPicture = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(13, 88, 63),
            AccessibleName = "Logotipo do Paciência Acessível",
            TabStop = false
        };
        var logo = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        if (File.Exists(logo)) logoPicture.ImageLocation = logo;
        layout.Controls.Add(choices, 0, 0);
        layout.Controls.Add(logoPicture, 1, 0);
        home.Controls.Add(layout);
        Controls.Add(home);
        home.BringToFront();
        Manual.SpeakFocus(choices, voice);

        // The local helper adds each button to choices in call order. The accessible name strips
        // the ampersand mnemonic marker.
        Button Option(string text, Action action)
        {
            var button = new Button { Text = text, AccessibleName = text.Replace("&", ""), Width = 345, Height = 47, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 0, 9) };
            button.Click += (_, _) => action();
            choices.Controls.Add(button);
            return button;
        }
    }
    private void ShowGame()
    {
        if (!hasGame)
        {
            Announce("Comece ou recupere uma partida pelo menu inicial.");
            return;
        }
        home.Visible = false;
        gamePanel.Visible = true;
        gamePanel.BringToFront();
        // Bringing the menu strip to the front again keeps it above the panel that was just
        // raised.
        MainMenuStrip?.BringToFront();
        piles.Focus();
    }
    private void ShowHome()
    {
        // The save question appears only when leaving the game view with a match in memory. The
        // match itself stays in memory and can be resumed with Continue or Ctrl+G.
        if (hasGame && gamePanel.Visible && !MayReplace("Voltar ao menu inicial"))
            return;
        if (selectedSource is not null) CancelSelection();
        gamePanel.Visible = false;
        home.Visible = true;
        home.BringToFront();
        MainMenuStrip?.BringToFront();
        continueHome.Visible = hasGame;
        firstHome.Focus();
        Announce("Menu inicial. Ctrl+G retoma a partida em memória.");
    }
    /// <summary>
    /// Clears the screen-reader suppression and sets the checkbox to the opposite of the voice
    /// state. If that raises CheckedChanged, the handler already applies and saves it. The
    /// following block covers the case where the checkbox value did not change.
    /// </summary>
    private void ToggleSpeech()
    {
        voice.SuppressedForReader = false;
        speak.Checked = !voice.Enabled;
        if (speak.Checked != voice.Enabled)
        {
            voice.Enabled = speak.Checked;
            preferences.Speak = speak.Checked;
            SavePreferences();
        }

        UpdateAccessibilityMenus();

        // When the settings dialog is active, its controls are updated to match the new speech
        // state.
        if (ActiveForm is SettingsWindow settings)
            settings.SyncAccessibility(speak.Checked, null);

        Announce(speak.Checked ? "Fala nativa ativada." : "Fala nativa desativada.");
    }
    private void ToggleGuidedHelp()
    {
        // Refused during a Hard match, matching ContextHelpEnabled, which ignores guided help
        // there.
        if (hasGame && current == Level.Hard)
        {
            Announce("Ajuda guiada indisponível no nível Hard.");
            return;
        }

        preferences.GuidedHelp = !preferences.GuidedHelp;
        guidedSession = preferences.GuidedHelp;
        SavePreferences();
        UpdateAssistance();
        UpdateAccessibilityMenus();

        if (ActiveForm is SettingsWindow settings)
            settings.SyncAccessibility(null, preferences.GuidedHelp);

        Announce(preferences.GuidedHelp
            ? "Ajuda guiada dos controles ativada."
            : "Ajuda guiada dos controles desativada.");
        // Refresh runs after the preference and session flag are updated, so guidance reads the
        // new state.
        ControlGuidance.Refresh();
    }
    /// <summary>
    /// The menu check marks reflect the effective state, the voice's Enabled flag and
    /// ContextHelpEnabled, rather than the raw preferences.
    /// </summary>
    private void UpdateAccessibilityMenus()
    {
        speechMenu.Checked = voice.Enabled;
        guidedMenu.Checked = ContextHelpEnabled;
    }

}
