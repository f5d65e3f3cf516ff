/*
 * Builds four Windows Forms dialogs and a few helpers for the solitaire app. One dialog lists
 * saved matches. One edits preferences. One picks the level for a new match. Saved matches live in
 * a SQLite table that the `Storage` constructor creates or migrates. `SavedGamesDialog` reads
 * titles and ids from `Storage` and deletes rows there, but it only hands the chosen id back to
 * its caller. `MouseMoves` holds pure checks for drag gestures over a `Game`.
 * `UpdateManifest.Validate` rejects malformed update metadata before any use.
 */
using Microsoft.Data.Sqlite;

namespace PacienciaAcessivel;

/// <summary>
/// Modal picker whose result is `SelectedId`, set only when the user confirms a row; Cancel leaves
/// it null.
/// </summary>
public sealed class SavedGamesDialog : Form
{
    private readonly Storage storage;
    private readonly ListBox list = new() { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Partidas salvas" };
    /// <summary>
    /// Kept parallel to `list.Items`: index i of the list box is the title of `items[i]`, so the
    /// selected index maps straight to a database id.
    /// </summary>
    private List<(long Id, string Title)> items = [];
    private readonly Button recover = new() { Text = "Recuperar e retirar da lista", AutoSize = true };
    private readonly Button delete = new() { Text = "Excluir (Del)", AutoSize = true };
    private readonly Voice voice;
    private readonly Audio audio;
    public long? SelectedId { get; private set; }
    public SavedGamesDialog(Storage storage, Voice voice, Audio audio, Func<bool> hard)
    {
        this.storage = storage;
        this.voice = voice;
        this.audio = audio;
        Text = "Recuperar partida";
        Width = 730;
        Height = 430;
        StartPosition = FormStartPosition.CenterParent;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        recover.Click += (_, _) => Choose();
        delete.Click += (_, _) => Delete();
        buttons.Controls.Add(recover); buttons.Controls.Add(delete); buttons.Controls.Add(cancel);
        Controls.Add(list); Controls.Add(buttons); CancelButton = cancel;
        Manual.Attach(this, voice, "recuperar", hard);
        Manual.SpeakFocus(this, voice);
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem != null) voice.Say(list.SelectedItem.ToString()!); };
        list.DoubleClick += (_, _) => Choose();
        // Enter and Delete are marked handled so the list box does not process them further after
        // the dialog acts on them.
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { Delete(); e.Handled = true; } else if (e.KeyCode == Keys.Enter) { Choose(); e.Handled = true; } };
        // Rows are loaded on `Load`, not in the constructor, so the empty-list announcement is
        // spoken only when the dialog actually opens.
        Load += (_, _) => Reload();
        Shown += (_, _) => list.Focus();
    }

    /// <summary>
    /// Rebuilds both `items` and the list box from the database, keeping them aligned. With no
    /// rows, both action buttons are disabled and the title and voice say the list is empty.
    /// Otherwise the first row, which is the newest, is selected, and that selection is spoken.
    /// </summary>
    private void Reload()
    {
        items = storage.List(); list.Items.Clear();
        foreach (var item in items) list.Items.Add(item.Title);
        recover.Enabled = delete.Enabled = list.Items.Count > 0;
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        else
        {
            Text = "Recuperar partida — nenhuma partida salva";
            voice.Say("Nenhuma partida salva.");
        }
    }
    private void Choose()
    {
        // Guards against Enter or a double-click when nothing is selected.
        if (list.SelectedIndex < 0) return;
        SelectedId = items[list.SelectedIndex].Id; DialogResult = DialogResult.OK; Close();
    }
    private void Delete()
    {
        // Deletion asks for confirmation first. Afterwards `Reload` re-reads the table, so the
        // selection jumps back to the first remaining row.
        if (list.SelectedIndex < 0) return;
        if (AppDialogs.Show(this, "Excluir definitivamente esta partida salva?",
                "Confirmar exclusão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        storage.Delete(items[list.SelectedIndex].Id); audio.Play(Cue.Delete); Reload();
    }
}

public static class MouseMoves
{
    /// <summary>
    /// A drag starts once the pointer moves more than half a card's width or height. For example,
    /// width 10 gives a threshold of 5, so a 6-pixel move passes. `Math.Max(1, …)` keeps the
    /// threshold at least 1 for tiny sizes.
    /// </summary>
    public static bool PastThreshold(int x, int y, int nowX, int nowY, int width, int height)
        => Math.Abs(nowX - x) > Math.Max(1, width / 2) || Math.Abs(nowY - y) > Math.Max(1, height / 2);
    /// <summary>
    /// Decides whether a card at `index` in `source` can be dropped on `destination`. The index
    /// must point at a face-up card. The moved run is every card from `index` to the top; a pile of
    /// 5 with index 2 moves 3 cards.
    /// </summary>
    public static bool CanDrop(Game game, Pile source, int index, Pile destination)
    {
        if (source == Pile.None || !game.IsAvailable(source)) return false;
        var pile = game.Cards(source);
        if (index < 0 || index >= pile.Count || !pile[index].FaceUp) return false;
        int count = pile.Count - index;
        // For piles where `ImmediateAction` holds, only the top card counts, and only a drop on
        // the waste is accepted. The legality check targets the source pile itself in Pyramid and
        // the waste otherwise.
        if (game.ImmediateAction(source))
        {
            return index == pile.Count - 1 && destination == Pile.Waste &&
                   game.CanMove(source, game.State.Variant == Variant.Pyramid ? source : Pile.Waste, 1);
        }
        return source != destination && game.CanMove(source, destination, count);
    }
}

public sealed class SettingsWindow : Form
{
    public Preferences Result { get; private set; }
    /// <summary>
    /// Lets outside code tick or untick the speech and guided-help boxes while the window is open.
    /// A null argument leaves that box unchanged; the no-op default covers calls made before the
    /// constructor assigns it.
    /// </summary>
    public Action<bool?, bool?> SyncAccessibility { get; private set; } = (_, _) => { };
    public SettingsWindow(Preferences current, Voice voice, Func<bool> hard)
    {
        // Starts as a copy of the incoming preferences, so on cancel `Result` still differs from
        // nothing the user typed.
        Result = current.Clone();
        Text = "Configurações — Paciência Acessível"; Width = 700; Height = 650;
        MinimumSize = new Size(570, 480); StartPosition = FormStartPosition.CenterParent;
        // The window owns this font and disposes it together with the form.
        Font = new Font("Segoe UI", 11F); Disposed += (_, _) => Font.Dispose(); AutoScaleMode = AutoScaleMode.Dpi;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 12, Padding = new Padding(15), AutoScroll = true };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
        var name = new TextBox { Text = current.PlayerName, MaxLength = 80, Dock = DockStyle.Fill, AccessibleName = "Nome do jogador" };
        var level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, AccessibleName = "Nível sugerido para novas partidas" };
        level.Items.AddRange(["Aprendiz", "Básico", "Intermediário", "Hard"]); level.SelectedIndex = (int)current.DefaultLevel;
        var speak = new CheckBox { Text = "Ativar fala nativa", Checked = current.Speak, AutoSize = true };
        var help = new CheckBox { Text = "Ativar ajuda guiada", Checked = current.GuidedHelp, AutoSize = true };
        SyncAccessibility = (speech, guided) => { if (speech != null) speak.Checked = speech.Value; if (guided != null) help.Checked = guided.Value; };
        var sounds = new CheckBox { Text = "Ativar sons do jogo", Checked = current.Sounds, AutoSize = true };
        var updates = new CheckBox { Text = "Procurar atualizações ao abrir", Checked = current.CheckUpdates, AutoSize = true };
        var voices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, AccessibleName = "Voz nativa", DisplayMember = nameof(VoiceChoice.Name) };
        // Entry 0 stands for the system default voice and has an empty id. `found` is true when no
        // voice was saved or the saved id matches an installed voice; otherwise the note below
        // warns the user.
        voices.Items.Add(new VoiceChoice("", "Voz padrão do Windows"));
        foreach (var available in Voice.AvailableVoices()) voices.Items.Add(available);
        voices.SelectedIndex = 0; bool found = string.IsNullOrEmpty(current.VoiceId);
        for (int i = 1; i < voices.Items.Count; i++)
            if (voices.Items[i] is VoiceChoice choice && choice.Id == current.VoiceId) { voices.SelectedIndex = i; found = true; }
        var rate = new NumericUpDown
        {
            Minimum = -10, Maximum = 10, Value = current.VoiceRate,
            AccessibleName = "Velocidade da fala, menos dez a dez", Dock = DockStyle.Fill
        };
        var volume = new NumericUpDown
        {
            Minimum = 0, Maximum = 100, Value = current.VoiceVolume,
            AccessibleName = "Volume da fala, zero a cem", Dock = DockStyle.Fill
        };
        // Adds one auto-sized row with a caption in column 0 and the editor in column 1. Each call
        // appends one row style, so rows must be added in order.
        void Row(int row, string title, Control control)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = title, AutoSize = true, Padding = new Padding(0, 5, 0, 8) }, 0, row);
            root.Controls.Add(control, 1, row);
        }
        Row(0, "&Nome do jogador:", name); Row(1, "Nível &sugerido:", level); Row(2, "Fala:", speak); Row(3, "&Voz:", voices);
        Row(4, "V&elocidade:", rate); Row(5, "Vol&ume:", volume); Row(6, "Ajuda dos controles:", help);
        Row(7, "Áudio:", sounds); Row(8, "Atualizações:", updates);
        var note = new Label { Text = "Ajuda guiada explica os controles; aulas e dicas são ajuda do jogo. O nível predefinido vale nas próximas partidas. No Hard, as orientações e dicas ficam desativadas. " + (found ? "" : "A voz salva não está disponível; será usada a voz padrão."), AutoSize = true, MaximumSize = new Size(620, 0) };
        root.Controls.Add(note, 0, 9); root.SetColumnSpan(note, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var test = new Button { Text = "&Testar voz", AutoSize = true };
        var save = new Button { Text = "&Salvar", AutoSize = true };
        var cancel = new Button { Text = "&Cancelar", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Builds a candidate from a fresh clone of `current`, so fields this window does not show
        // keep their values. `AskLevel` is forced on whatever it was before. The combo index is
        // cast to `Level`, so the item order must match that enum.
        Preferences Collect()
        {
            var candidate = current.Clone();
            candidate.PlayerName = name.Text;
            candidate.AskLevel = true;
            candidate.DefaultLevel = (Level)level.SelectedIndex;
            candidate.Speak = speak.Checked;
            candidate.Sounds = sounds.Checked;
            candidate.GuidedHelp = help.Checked;
            candidate.CheckUpdates = updates.Checked;
            candidate.VoiceId = ((VoiceChoice)voices.SelectedItem!).Id;
            candidate.VoiceRate = (int)rate.Value;
            candidate.VoiceVolume = (int)volume.Value;
            candidate.Normalize(); return candidate;
        }
        test.Click += (_, _) =>
        {
            var candidate = Collect();
            // `Speak` is forced on so the preview is audible even with the speech box unchecked.
            // This reconfigures the shared voice live.
            candidate.Speak = true;
            voice.Configure(candidate); voice.Enabled = true;
            voice.Say($"Olá, {candidate.PlayerName}. Esta é a voz do Paciência Acessível. Velocidade {candidate.VoiceRate}, volume {candidate.VoiceVolume}.");
        };
        save.Click += (_, _) =>
        {
            var candidate = Collect();
            // `Result` and the OK result are set only after `Save` succeeds. On failure an error
            // is shown and the window stays open.
            try { candidate.Save(); Result = candidate; DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { AppDialogs.Show(this, "Não foi possível salvar as configurações. " + ex.Message,
                "Configurações", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        buttons.Controls.Add(test); buttons.Controls.Add(save); buttons.Controls.Add(cancel);
        root.Controls.Add(buttons, 0, 10); root.SetColumnSpan(buttons, 2);
        Controls.Add(root); CancelButton = cancel;
        Manual.Attach(this, voice, "configuracoes", hard);
        Manual.SpeakFocus(this, voice);
        level.SelectedIndexChanged += (_, _) => voice.Say(level.Text);
        voices.SelectedIndexChanged += (_, _) => voice.Say(voices.Text);
        rate.ValueChanged += (_, _) => voice.Say("Velocidade " + rate.Value);
        volume.ValueChanged += (_, _) => voice.Say("Volume " + volume.Value);
        help.CheckedChanged += (_, _) => voice.Say(help.Checked ? "Ajuda guiada, marcada" : "Ajuda guiada, desmarcada");
        // On every close, saved or cancelled, the voice is reconfigured from the preferences
        // passed in, which undoes any settings applied by the test button.
        Shown += (_, _) => name.Focus(); FormClosed += (_, _) => voice.Configure(current);
    }
}

public sealed class LevelWindow : Form
{
    public Level SelectedLevel { get; private set; }
    /// <summary>
    /// Returns the chosen level in `SelectedLevel` when Start is pressed. With a variant, an
    /// explanation label for that variant and level is shown and updated.
    /// </summary>
    public LevelWindow(Level preferred, Voice voice, Func<bool> hard, Variant? variant = null)
    {
        Text = "Novo jogo — 2 de 2: nível"; Width = 640; Height = 350;
        StartPosition = FormStartPosition.CenterParent;
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(15) };
        var choices = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 430,
            AccessibleName = "Nível da partida"
        };
        choices.Items.AddRange(["Aprendiz", "Básico", "Intermediário", "Hard"]); choices.SelectedIndex = (int)preferred;
        layout.Controls.Add(new Label { Text = "Escolha o nível para esta partida:", AutoSize = true });
        layout.Controls.Add(choices);
        var modeInfo = new Label
        {
            Text = variant == null
                ? ""
                : VariantLessons.Mode(variant.Value, preferred),
            AutoSize = true,
            MaximumSize = new Size(570, 0)
        };
        if (variant != null)
            layout.Controls.Add(modeInfo);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var start = new Button { Text = "Iniciar", AutoSize = true };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        start.Click += (_, _) => { SelectedLevel = (Level)choices.SelectedIndex; DialogResult = DialogResult.OK; Close(); };
        buttons.Controls.Add(start); buttons.Controls.Add(cancel); layout.Controls.Add(buttons); Controls.Add(layout);
        AcceptButton = start; CancelButton = cancel;
        Manual.Attach(this, voice, "niveis", hard);
        Manual.SpeakFocus(this, voice);
        Shown += (_, _) => choices.Focus();
        choices.SelectedIndexChanged += (_, _) =>
        {
            // Without a variant the label is never added to the form, so it only holds the level
            // name to be spoken.
            modeInfo.Text = variant == null
                ? choices.Text
                : VariantLessons.Mode(variant.Value, (Level)choices.SelectedIndex);
            voice.Say(modeInfo.Text);
        };
    }
}

/// <summary>Saves and recovers match snapshots in the local SQLite database.</summary>
public sealed class Storage
{
    public static string DirectoryPath => AppData.DirectoryPath;
    private static string DatabasePath => Path.Combine(DirectoryPath, "partidas.db");
    public Storage()
    {
        Directory.CreateDirectory(DirectoryPath);
        using var db = Connect();
        using var create = db.CreateCommand();
        create.CommandText = "CREATE TABLE IF NOT EXISTS partidas (id INTEGER PRIMARY KEY AUTOINCREMENT, criado TEXT NOT NULL, nome TEXT NOT NULL, nivel TEXT NOT NULL, jogadas INTEGER NOT NULL, estado TEXT NOT NULL, modalidade TEXT NOT NULL DEFAULT 'Klondike')";
        create.ExecuteNonQuery();
        using var detail = db.CreateCommand();
        detail.CommandText = "PRAGMA table_info(partidas)";
        bool hasVariant = false;
        using (var rows = detail.ExecuteReader())
            while (rows.Read())
                if (rows.GetString(1) == "modalidade") hasVariant = true;
        if (!hasVariant)
        {
            string preserved = Path.Combine(DirectoryPath, "partidas-antes-2.0.db");
            // The backup copy is written only if that file does not exist yet, so it keeps the
            // first pre-migration state and is never overwritten. The `ALTER` then fills existing
            // rows with the default variant.
            if (!File.Exists(preserved))
            {
                using var backup = new SqliteConnection("Data Source=" + preserved);
                backup.Open();
                db.BackupDatabase(backup);
            }
            using var alter = db.CreateCommand();
            alter.CommandText = "ALTER TABLE partidas ADD COLUMN modalidade TEXT NOT NULL DEFAULT 'Klondike'";
            alter.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Each operation opens its own connection and closes it through `using`; no connection is
    /// shared between calls.
    /// </summary>
    private static SqliteConnection Connect()
    {
        var db = new SqliteConnection("Data Source=" + DatabasePath); db.Open(); return db;
    }
    public void Save(Snapshot state, string name)
    {
        // Validation runs before connecting, so an invalid snapshot throws and nothing is
        // inserted.
        Game.Validate(state);
        using var db = Connect(); using var insert = db.CreateCommand();
        insert.CommandText = "INSERT INTO partidas (criado,nome,nivel,jogadas,estado,modalidade) VALUES ($date,$name,$level,$moves,$state,$variant)";
        // This format sorts as text in time order and is shown verbatim in list titles.
        insert.Parameters.AddWithValue("$date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        insert.Parameters.AddWithValue("$name", name.Trim()); insert.Parameters.AddWithValue("$level", state.Level.ToString());
        insert.Parameters.AddWithValue("$moves", state.Moves);
        // Spider labels carry the suit count as well, for example the variant name followed by "
        // (2 naipes)".
        insert.Parameters.AddWithValue("$variant", VariantRules.Name(state.Variant) + (state.Variant == Variant.Spider ? $" ({state.SpiderSuits} naipes)" : ""));
        insert.Parameters.AddWithValue("$state", System.Text.Json.JsonSerializer.Serialize(state));
        insert.ExecuteNonQuery();
    }
    public List<(long Id, string Title)> List()
    {
        using var db = Connect(); using var select = db.CreateCommand();
        // Newest rows come first because ids increase. The title joins date, variant, name, level
        // and move count; reader ordinals follow the SELECT column order.
        select.CommandText = "SELECT id,criado,nome,nivel,jogadas,modalidade FROM partidas ORDER BY id DESC";
        using var reader = select.ExecuteReader();
        var result = new List<(long, string)>();
        while (reader.Read()) result.Add((reader.GetInt64(0), $"{reader.GetString(1)} — {reader.GetString(5)} — {reader.GetString(2)} — {reader.GetString(3)} — {reader.GetInt32(4)} movimentos"));
        return result;
    }
    /// <summary>
    /// Reads and removes a row in one transaction. A missing id rolls back and returns null. If
    /// deserialization or `Validate` throws, the transaction is disposed uncommitted, so the row
    /// stays in the table.
    /// </summary>
    public Snapshot? RecoverAndDelete(long id)
    {
        using var db = Connect(); using var transaction = db.BeginTransaction();
        using var select = db.CreateCommand(); select.Transaction = transaction; select.CommandText = "SELECT estado FROM partidas WHERE id=$id";
        select.Parameters.AddWithValue("$id", id);
        string? json = select.ExecuteScalar() as string;
        if (json == null) { transaction.Rollback(); return null; }
        var snapshot = System.Text.Json.JsonSerializer.Deserialize<Snapshot>(json)
            ?? throw new InvalidDataException("Partida salva inválida.");
        Game.Validate(snapshot);
        // The same command and its `$id` parameter are reused for the delete inside the
        // transaction.
        select.CommandText = "DELETE FROM partidas WHERE id=$id"; select.ExecuteNonQuery();
        transaction.Commit(); return snapshot;
    }
    public void Delete(long id)
    {
        // An id that no longer exists simply deletes zero rows without error.
        using var db = Connect(); using var delete = db.CreateCommand(); delete.CommandText = "DELETE FROM partidas WHERE id=$id";
        delete.Parameters.AddWithValue("$id", id); delete.ExecuteNonQuery();
    }
}

public sealed class UpdateManifest
{
    public string ProductId { get; set; } = ""; public string Version { get; set; } = "";
    public long Size { get; set; } public string Sha256 { get; set; } = ""; public string Notes { get; set; } = "";
    public void Validate()
    {
        // Rejects a manifest when the product id differs, or the version is missing, unparsable or
        // has a major part below 1 ("0.9" fails). It also rejects a size outside 1 byte to 1 GiB
        // (1,073,741,824), or a hash that is not exactly 64 hex digits.
        if (ProductId != UpdateClient.ProductId ||
            !System.Version.TryParse(Version?.Trim(), out var parsed) || parsed.Major < 1 ||
            Size is < 1 or > 1024L * 1024 * 1024 ||
            Sha256 == null || Sha256.Length != 64 || !Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Manifesto de atualização inválido.");
        // Trimming is stored back only after every check passes, so a rejected manifest keeps its
        // original text.
        Version = Version.Trim();
    }
}
