/*
 * Speaks a control's label and state as soon as it gets focus, then after a short pause adds a
 * plain-language hint about how to use it. Attach walks a window's control tree and hooks Enter on
 * interactive controls; each focus speaks Description at once and calls Schedule, which restarts a
 * 300 ms timer on the newest control. When the timer fires, ExplainPending checks that the control
 * still has focus, looks up the hint through ControlGuideText.Resolve using the window's manual
 * topic, the label and the control kind, and speaks it or raises a notification. The pending
 * control, the voice and the enabled switch are static state shared by every window, so Configure
 * must run before any delayed hint can be heard, and Stop turns hints off again.
 */
namespace PacienciaAcessivel;

/// <summary>
/// Descriptive help for UI controls. Focus already announces the control name and state through the
/// native platform; this layer adds role-specific instructions behind an independent setting.
/// </summary>
public static class ControlGuidance
{
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so disposed controls can be collected,
    /// and a control that is already hooked is not hooked a second time when Attach runs again.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> hooked = new();
    /// <summary>
    /// Restarting this single timer on each focus change means that when focus moves quickly, only
    /// the control that keeps focus for 300 ms gets its hint.
    /// </summary>
    private static readonly System.Windows.Forms.Timer timer = new() { Interval = 300 };
    /// <summary>
    /// Checked both when scheduling and again when the timer fires, so turning the setting off in
    /// between drops the hint.
    /// </summary>
    private static Func<bool> enabled = () => false;
    private static Control? pending;
    /// <summary>
    /// The voice from Configure is used only for delayed hints; the immediate announcement in
    /// Attach uses the voice passed to Attach.
    /// </summary>
    private static Voice? voice;

    static ControlGuidance()
    {
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per scheduled control instead of repeating
            // every 300 ms.
            timer.Stop();
            ExplainPending();
        };
    }

    public static void Configure(Voice speech, Func<bool> isEnabled)
    {
        voice = speech;
        enabled = isEnabled;
    }

    public static void Stop()
    {
        timer.Stop();
        pending = null;
        // Replacing the switch with a constant false means any later Attach or Refresh schedules
        // nothing until Configure runs again.
        enabled = () => false;
        voice = null;
    }

    public static void CancelPending()
    {
        timer.Stop();
        pending = null;
    }

    /// <summary>Announces the focused control in the active window when help is enabled.</summary>
    public static void Refresh()
    {
        timer.Stop();
        pending = null;
        // Does nothing when no form of this application is active, for example while another
        // program has focus.
        if (enabled() && Form.ActiveForm is { } form) Focused(form);
    }

    /// <summary>
    /// Follows the chain of children that contain focus down to the focused control; if no child
    /// claims it, nothing is scheduled.
    /// </summary>
    private static void Focused(Control control)
    {
        if (control.Focused)
        {
            Schedule(control);
            return;
        }
        foreach (Control child in control.Controls)
            if (child.ContainsFocus || child.Focused)
            {
                Focused(child);
                return;
            }
    }

    /// <summary>Hooks the focus announcement on interactive controls, walking through their containers.</summary>
    public static void Attach(Control root, Voice speech)
    {
        // Only buttons, check boxes, text boxes, combo boxes, numeric fields and lists are hooked;
        // containers are walked but never announce themselves.
        if (!hooked.TryGetValue(root, out _) && root is ButtonBase or TextBoxBase or ComboBox or NumericUpDown or ListBox)
        {
            hooked.Add(root, new object());
            root.Enter += (_, _) =>
            {
                // The state is spoken at once whether or not guidance is on; only the later hint
                // depends on the setting.
                var text = Description(root);
                if (!string.IsNullOrWhiteSpace(text)) speech.Say(text);
                Schedule(root);
            };
        }
        // Combo boxes and numeric fields contain inner child controls, which are not walked so
        // that they do not announce a second time.
        if (root is ComboBox or NumericUpDown) return;
        // Children are walked even when the root itself was hooked earlier, so calling Attach
        // again picks up controls added since.
        foreach (Control child in root.Controls) Attach(child, speech);
    }

    private static void Schedule(Control control)
    {
        timer.Stop();
        pending = control;
        // When guidance is off, the control is remembered but no timer starts; the next Schedule,
        // Refresh or CancelPending replaces or clears it.
        if (enabled()) timer.Start();
    }

    /// <summary>
    /// Order matters: CheckBox comes before ButtonBase, and read-only text before editable text,
    /// because the first matching pattern wins.
    /// </summary>
    private static string Kind(Control control) => control switch
    {
        CheckBox => "check",
        ComboBox => "combo",
        NumericUpDown => "number",
        TextBoxBase { ReadOnly: true } => "readonly",
        TextBoxBase => "text",
        ListBox => "list",
        ButtonBase => "button",
        _ => "",
    };

    /// <summary>
    /// AccessibleName wins only when it is not null, so an empty AccessibleName gives an empty
    /// label; "&amp;" is the WinForms mnemonic marker and is removed so it is not spoken.
    /// </summary>
    private static string Label(Control control) => (control.AccessibleName ?? control.Text).Replace("&", "");

    /// <summary>Returns the control state in words instead of relying on role names understood only by screen readers.</summary>
    public static string Description(Control control)
    {
        var label = Label(control);
        // A list with no selected item gives only its label; any other selected item is joined to
        // the label through its string form.
        return control switch
        {
            CheckBox check => label + (check.Checked ? ", marcado" : ", desmarcado"),
            TextBoxBase text => label + ". " + text.Text,
            ComboBox combo => label + ". " + combo.Text,
            NumericUpDown numeric => label + ". " + numeric.Value,
            ListBox list when list.SelectedItem is not null => label + ". " + (list.SelectedItem is HelpTopic topic ? topic.Title : list.SelectedItem),
            _ => label,
        };
    }

    private static void ExplainPending()
    {
        var control = pending;
        // Cleared before the checks, so each scheduled control is explained at most once.
        pending = null;
        // Focus may have moved, or the window closed, during the 300 ms wait; in that case the
        // hint is dropped rather than spoken for a control the user has left.
        if (!enabled() || control is null || control.IsDisposed || !control.Visible || (!control.Focused && !control.ContainsFocus)) return;
        var window = control.FindForm();
        if (window is null) return;
        // Windows without a manual context use the "principal" topic, which then matches only
        // hints that are not tied to a screen.
        var text = ControlGuideText.Resolve(Manual.Context(window)?.Topic ?? "principal", Label(control), Kind(control));
        // An empty result comes from an unknown label combined with a control kind that has no
        // default hint.
        if (string.IsNullOrEmpty(text)) return;
        // With the program's voice on, the state is repeated before the hint so that both are
        // heard together.
        if (voice?.Enabled == true) voice.Say(Description(control) + ". " + text);
        else
        {
            try
            {
                // Without the program's voice, the hint is handed to NotificationLabel for the
                // window, which lets a screen reader present it instead.
                NotificationLabel.Raise(window, text);
            }
            catch { /* The notification is an extra; the controls work without it. */ }
        }
    }
}

/// <summary>Plain-language instructions indexed by the screen and visible label.</summary>
public static class ControlGuideText
{
    /// <summary>
    /// Keys are matched ignoring case and must equal the visible label after "&amp;" is removed and
    /// spaces are trimmed; a key written "topic|label" applies only to that screen. If a control's
    /// text changes without updating its key, the control silently falls back to the generic hint
    /// for its kind.
    /// </summary>
    private static readonly Dictionary<string, string> Hints = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Novo jogo"] = "Primeiro escolha uma das sete modalidades e depois o nível. Fora do Hard, uma aula apresenta as regras daquela modalidade. Pressione Enter ou Espaço.",
        ["Modalidade da paciência"] = "Use as setas para escolher Klondike, Spider, FreeCell, Pyramid, TriPeaks, Yukon ou Golf. Tab permite ler as regras resumidas. Próximo abre a escolha de nível.",
        ["Próximo: nível"] = "Confirma a modalidade escolhida e abre a seleção do nível. Pressione Enter ou Espaço. Cancelar ainda preserva a partida atual.",
        ["Nível sugerido para novas partidas"] = "Use as setas para escolher o nível que ficará pré-selecionado. Novo jogo sempre pede modalidade e nível antes de começar.",
        ["Recuperar jogo salvo"] = "Abre a lista de partidas guardadas no banco. Escolha com as setas e confirme para continuar uma delas. Pressione Enter ou Espaço.",
        ["Continuar partida"] = "Volta à partida que permanece na memória, sem começar outra. Pressione Enter ou Espaço; Ctrl+G faz o mesmo.",
        ["Opções"] = "Abre nome do jogador, nível predefinido, fala, ajuda guiada, sons e atualizações. Pressione Enter ou Espaço.",
        ["Ajuda"] = "Abre o manual completo por tópicos. Pressione Enter ou Espaço. F1 também abre o manual.",
        ["Sair"] = "Fecha o programa, oferecendo salvar se a partida tiver alterações. Pressione Enter ou Espaço.",
        ["Nome do jogador"] = "Digite o nome que aparecerá no jogo e nas partidas salvas, com até oitenta caracteres. Tab passa ao próximo campo.",
        ["Modo predefinido para novas partidas"] = "Escolha com as setas um nível fixo ou Perguntar sempre. Isso vale para a próxima partida e não reinicia a atual. Tab avança.",
        ["Ativar fala nativa"] = "Espaço marca ou desmarca a voz do próprio programa. Salvar aplica a escolha. F2 alterna a fala imediatamente, inclusive nesta janela.",
        ["Ativar ajuda guiada"] = "Espaço marca ou desmarca as explicações sobre cada controle e suas teclas. Salvar aplica a escolha; F4 alterna imediatamente. Isso não controla as aulas ou dicas do jogo.",
        ["Ativar sons do jogo"] = "Espaço liga ou desliga todos os efeitos do jogo, inclusive a vitória. Use Salvar para aplicar.",
        ["Procurar atualizações ao abrir"] = "Espaço permite ou impede a consulta online automática ao iniciar. A procura manual continuará no menu Ajuda. Use Salvar para aplicar.",
        ["Voz nativa"] = "Use as setas para escolher uma voz instalada ou a padrão do Windows. O botão Testar voz permite ouvir antes de salvar.",
        ["Velocidade da fala, menos dez a dez"] = "Use as setas para alterar a velocidade entre menos dez e dez, ou digite o valor. Valores maiores falam mais rápido. Depois teste a voz.",
        ["Volume da fala, zero a cem"] = "Use as setas ou digite o volume entre zero e cem. Zero fica sem som. Depois teste a voz.",
        ["Testar voz"] = "Pressione Enter ou Espaço para ouvir a voz, velocidade e volume escolhidos, sem salvar ainda. O teste é uma solicitação explícita de fala.",
        ["configuracoes|Salvar"] = "Grava todas as opções desta janela e aplica as mudanças. Enter ou Espaço confirma. Se houver erro ao gravar, a janela permanece aberta.",
        ["configuracoes|Cancelar"] = "Fecha sem aplicar os campos editados nesta janela e restaura a voz anterior ao teste. Escape faz o mesmo. Alternâncias já feitas por F2 ou F4 são imediatas.",
        ["Nível da partida"] = "Use as setas para escolher Aprendiz, Básico, Intermediário ou Hard. Tab leva ao botão Iniciar; Escape cancela sem trocar a partida.",
        ["Iniciar"] = "Confirma o nível escolhido e inicia a partida. Pressione Enter ou Espaço.",
        ["Partidas salvas"] = "Use as setas para escolher uma partida. Enter recupera e a retira da lista após validação. Delete solicita confirmação para excluir. Escape cancela.",
        ["Recuperar e retirar da lista"] = "Pressione Enter ou Espaço para recuperar o item selecionado. Ele sai do banco e poderá ser salvo novamente mais tarde.",
        ["Excluir (Del)"] = "Pressione Enter, Espaço ou Delete na lista para pedir a exclusão da partida selecionada. O jogo solicita confirmação antes de apagar.",
        ["Identificação opcional da partida:"] = "Digite um comentário para identificar esta partida, ou deixe em branco. Data, hora e nível serão registrados. Tab leva a Salvar; Escape cancela.",
        ["salvar|Salvar"] = "Grava a partida no banco SQLite com a identificação informada. Enter ou Espaço confirma.",
        ["Pilhas do jogo"] = "Esquerda e direita trocam de pilha. Cima e baixo exploram as cartas abertas da coluna sem movê-las; na Pirâmide e TriPeaks, percorrem as fileiras. Enter seleciona a carta/grupo e depois o destino. Na Pirâmide escolhe o par de treze; Rei sai sozinho. Em TriPeaks e Golf, Enter joga diretamente no descarte. Home vai à primeira aberta; End ao topo. Espaço compra; Escape cancela ou volta ao menu.",
        ["Selecionar origem/destino"] = "Seleciona a carta em foco e a sequência que começa nela, ou confirma a pilha de destino se já há uma origem escolhida. Pressione Enter ou Espaço. Enter na própria lista faz o mesmo.",
        ["Comprar (Espaço)"] = "Vira cartas do monte ou o recompõe quando permitido. Pressione Enter ou Espaço. Espaço na lista também compra.",
        ["Dica (F7)"] = "Pede uma sugestão sobre as cartas sem executar a jogada. Pressione Enter ou Espaço; F7 faz o mesmo. Esta é ajuda do jogo, separada da ajuda dos controles.",
        ["Desfazer (Ctrl+Z)"] = "Volta ao estado anterior ao último movimento ou compra. Pressione Enter ou Espaço; Ctrl+Z faz o mesmo.",
        ["Salvar (Ctrl+S)"] = "Abre a identificação e salva a partida atual. Pressione Enter ou Espaço; Ctrl+S faz o mesmo.",
        ["Recuperar (Ctrl+O)"] = "Abre a lista de partidas salvas. Antes de substituir a atual, oferece salvar alterações. Pressione Enter ou Espaço; Ctrl+O faz o mesmo.",
        ["Ajuda (F1)"] = "Abre o manual por tópicos. Pressione Enter ou Espaço; F1 faz o mesmo.",
        ["Fala nativa SAPI"] = "Espaço liga ou desliga a voz do programa. F2 faz o mesmo. Pode ficar desligada quando você usa um leitor de telas.",
        ["Sons"] = "Espaço liga ou desliga todos os efeitos sonoros do jogo. A opção é salva automaticamente.",
        ["Buscar no manual"] = "Digite uma palavra para filtrar os títulos e conteúdos dos tópicos. Apague o texto para mostrar todos. Tab leva à lista e ao conteúdo.",
        ["Tópicos do manual"] = "Use as setas para escolher um assunto. Tab leva ao texto do tópico. A busca reduz esta lista; Escape fecha o manual.",
        ["Conteúdo do tópico"] = "Texto somente leitura. Use as setas e Page Up ou Page Down para percorrer; Ctrl+A seleciona tudo e Ctrl+C copia. Tab leva aos botões.",
        ["Ler tópico"] = "Pressione Enter ou Espaço para reler o conteúdo pela fala nativa, se ela estiver ativada. Você também pode ler e copiar o texto com o leitor de telas.",
        ["Baixar atualização"] = "Inicia o download e a conferência de tamanho e SHA-256, tentando o servidor alternativo se necessário. Pressione Enter ou Espaço. Fechar cancela o download.",
        ["Instalar atualização"] = "Disponível após o download validado. Pressione Enter ou Espaço; será oferecido salvar a partida antes de abrir o instalador.",
        ["Servidor para download manual"] = "Use as setas para escolher principal ou Intervox para os botões Copiar link e Baixar no navegador. A atualização automática tenta os dois independentemente desta escolha.",
        ["Copiar link"] = "Copia o endereço do instalador no servidor escolhido para a área de transferência. Pressione Enter ou Espaço.",
        ["Baixar no navegador"] = "Abre o endereço no navegador padrão para download manual. Pressione Enter ou Espaço. Esse download não recebe a validação automática do jogo.",
        ["Salvar e continuar"] = "Salva a partida antes de continuar a ação solicitada. Se você cancelar o salvamento ou houver erro, a ação não prossegue. Pressione Enter ou Espaço.",
        ["Continuar sem salvar"] = "Prossegue sem criar um salvamento das alterações atuais. Pressione Enter ou Espaço.",
        ["Cancelar"] = "Abandona esta operação e volta à tela anterior sem confirmá-la. Pressione Enter ou Espaço; Escape faz o mesmo.",
        ["Fechar"] = "Fecha esta janela e retorna à anterior. Pressione Enter ou Espaço; Escape faz o mesmo.",
        ["Sim"] = "Confirma a pergunta apresentada nesta janela. Pressione Enter ou Espaço.",
        ["Não"] = "Recusa a pergunta apresentada nesta janela. Pressione Enter ou Espaço.",
        ["OK"] = "Fecha o aviso e retorna à tela anterior. Pressione Enter ou Espaço.",
    };

    /// <summary>Screen-specific text wins, then a shared label, then a control-kind fallback.</summary>
    public static string Resolve(string topic, string label, string kind)
    {
        label = label.Replace("&", "").Trim();
        // For example, label "Salvar" under topic "configuracoes" finds the screen-specific entry;
        // under "principal" no entry matches, so a button gets the generic button hint. Label
        // "Salvar (Ctrl+S)" matches its shared entry under any topic.
        return Hints.TryGetValue(topic + "|" + label, out var text) ? text :
            Hints.TryGetValue(label, out text) ? text :
            kind switch
            {
                "check" => "Pressione Espaço para marcar ou desmarcar esta opção. Tab vai ao próximo controle.",
                "combo" => "Use as setas para escolher uma opção. Tab confirma a escolha e avança.",
                "number" => "Use as setas para aumentar ou diminuir o valor, ou digite um número. Tab avança.",
                "readonly" => "Texto somente leitura. Use as setas para percorrer e Ctrl+C para copiar a seleção. Tab avança.",
                "text" => "Digite ou edite o texto. Tab passa ao próximo campo; Shift+Tab retorna.",
                "list" => "Use as setas para percorrer os itens. Tab passa aos botões da janela.",
                "button" => "Pressione Enter ou Espaço para acionar este botão. Tab passa ao próximo controle.",
                _ => "",
            };
    }
}
