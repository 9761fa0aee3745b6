/*
 * Holds all user-facing Portuguese text as compile-time constants, grouped by screen: onboarding,
 * protection status, tray, updates, feedback, login, premium gate, settings and the bypass
 * disclosure flow. Entries with a {0} placeholder are composite format strings for string.Format
 * with one argument; the rest are shown as they are. Because they are const, each value is copied
 * into every consuming assembly when it is compiled.
 */
namespace Tormetec.App.Resources;

internal static class Strings
{
    /// <summary>
    /// Several other strings spell the product name inline, so changing this constant does not
    /// change them.
    /// </summary>
    public const string AppName = "Tormetec";

    // Onboarding window
    public const string OnboardingTitle = "Ative a proteção do Tormetec";
    /// <summary>
    /// Each permission card below uses a Title, Body and Hint triple, and the hint says whether
    /// that step asks for administrator rights.
    /// </summary>
    public const string OnboardingSubtitle = "Para proteger este computador, o Tormetec precisa de algumas permissões. Tudo é aplicado de uma só vez.";

    public const string PermAutoStartTitle = "Iniciar com o Windows";
    public const string PermAutoStartBody  = "Mantém a proteção sempre ativa, inclusive após reiniciar o PC.";
    public const string PermAutoStartHint  = "Não exige permissão de administrador.";

    public const string PermNetworkTitle = "Ativar Tormetec Turbo";
    public const string PermNetworkBody  = "Liga o Tormetec Turbo neste computador — uma camada extra de proteção que bloqueia conteúdo adulto na origem em todos os navegadores.";
    public const string PermNetworkHint  = "Exige permissão de administrador (UAC).";

    public const string PermHostsTitle = "Bloquear domínios prejudiciais";
    public const string PermHostsBody  = "Adiciona uma lista de domínios protegidos ao arquivo hosts do Windows como camada extra de proteção.";
    public const string PermHostsHint  = "Exige permissão de administrador (UAC).";

    public const string EnableButton   = "Permitir e ativar proteção";
    /// <summary>
    /// Ends with the single ellipsis character U+2026, not three dots; the same holds for
    /// FeedbackSubmitting and LoginPending.
    /// </summary>
    public const string EnablingButton = "Aplicando…";

    public const string DoneTitle = "Proteção ativa";
    public const string DoneBody  = "O Tormetec está protegendo este computador. Você pode fechar esta janela.";
    public const string CloseButton = "Fechar";

    public const string LearnMoreLink = "O que isso significa?";

    // Per-row status badge text.
    public const string StatusPending = "Pendente";
    /// <summary>
    /// These three texts match BadgeState.Pending, Active and Failed by name; BadgeState.Working
    /// has no text here.
    /// </summary>
    public const string StatusActive  = "Ativo";
    public const string StatusFailed  = "Falhou";

    // Errors
    public const string ErrorElevationDenied = "Você precisa aceitar o aviso de Controle de Conta de Usuário (UAC) para ativar a proteção.";
    public const string ErrorGeneric         = "Não foi possível aplicar a proteção. Tente novamente.";

    // Protected step
    public const string ProtectedTitle    = "Você está protegido";
    public const string ProtectedSubtitle = "O Tormetec está bloqueando conteúdo prejudicial neste computador.";
    /// <summary>
    /// Takes one argument in slot {0}; whoever calls string.Format decides how that value is
    /// formatted.
    /// </summary>
    public const string ProtectedSinceLabelFormat = "Protegido desde {0}";
    public const string ProtectedDurationLabel = "Tempo de proteção";
    public const string MinimizeToTrayButton = "Fechar para a bandeja";

    // Duration unit suffixes.
    public const string DurationDay    = "d";
    /// <summary>
    /// Together with DurationDay, these are single-letter suffixes with no space and no plural
    /// form, so a count goes directly before each, for example 5 followed by m gives 5m.
    /// </summary>
    public const string DurationHour   = "h";
    public const string DurationMinute = "m";
    public const string DurationSecond = "s";

    // Tray
    public const string TrayOpen           = "Abrir Tormetec";
    public const string TraySendFeedback   = "Enviar Sugestão";
    public const string TrayCheckForUpdates = "Verificar atualizações";
    public const string TrayTooltip        = "Tormetec — proteção ativa";

    // Updates dialog
    public const string UpdatesDialogTitle      = "Tormetec";
    public const string UpdatesUpToDateBody     = "Você já está usando a versão mais recente do Tormetec.";
    public const string UpdatesAvailableTitle   = "Atualização disponível";
    /// <summary>
    /// The {0} sits inside the parentheses, so the argument is shown as a bare value without extra
    /// punctuation.
    /// </summary>
    public const string UpdatesAvailableBodyFormat = "Uma nova versão do Tormetec está disponível ({0}). Deseja baixar e instalar agora? O app será reiniciado.";
    public const string UpdatesUnavailableBody  = "As atualizações automáticas só estão disponíveis na versão instalada do Tormetec.";
    public const string UpdatesErrorBody        = "Não foi possível verificar atualizações agora. Verifique sua conexão e tente novamente.";

    // Feedback / Sugestão window
    public const string FeedbackWindowTitle  = "Enviar Sugestão";
    public const string FeedbackTitle        = "Enviar sugestão";
    public const string FeedbackHint         = "Conte o que podemos melhorar ou o que gostaria de ver no app.";
    public const string FeedbackFieldLabel   = "Sugestão";
    public const string FeedbackCancel       = "Cancelar";
    public const string FeedbackSubmit       = "Enviar";
    public const string FeedbackSubmitting   = "Enviando…";
    public const string FeedbackErrorEmpty        = "Escreva sua sugestão antes de enviar.";
    public const string FeedbackErrorNotSignedIn  = "Você precisa estar conectado para enviar.";
    /// <summary>
    /// {0} receives the error text that is shown after the prefix.
    /// </summary>
    public const string FeedbackErrorNetworkFormat = "Erro de rede: {0}";
    public const string FeedbackThankYouTitle       = "Obrigado!";
    public const string FeedbackThankYouBody        = "Sua sugestão foi recebida e será analisada em breve. Obrigado por compartilhar.";
    public const string FeedbackThankYouDismiss     = "Entendi";

    // Login
    public const string LoginTitle       = "Entre na sua conta";
    public const string LoginSubtitle    = "Use a mesma conta usada no app do iPhone para sincronizar sua jornada.";
    public const string LoginButton      = "Entrar com Google ou Apple";
    public const string LoginPending     = "Aguardando navegador…";
    public const string LoginCancel      = "Cancelar";
    /// <summary>
    /// Has no placeholder and ends with a colon but no trailing space, so the caller has to add a
    /// separator before the message.
    /// </summary>
    public const string LoginErrorPrefix = "Erro:";
    public const string LoginHint        = "O navegador será aberto para você concluir o login. Volte aqui depois.";
    /// <summary>
    /// A format string that needs one argument in {0}, even though its name has no Format suffix.
    /// </summary>
    public const string SignedInAs       = "Conectado como {0}";
    public const string SignOutButton    = "Sair da conta";

    // Premium gate
    public const string PremiumTitle        = "Continue sua jornada com o Tormetec Premium";
    public const string PremiumBody          = "Para ativar a proteção neste computador, você precisa de uma assinatura Premium do Tormetec. A proteção fica pausada até a renovação.";
    public const string PremiumPausedLabel   = "Proteção pausada";
    public const string PremiumUpgradeCta    = "Assinar o Tormetec Premium";
    public const string PremiumOpeningPaywall = "Abrindo página de assinatura…";
    public const string PremiumErrorNoUid    = "Não foi possível abrir a página de assinatura.";
    public const string LoadingMembership    = "Verificando sua assinatura…";
    public const string DisabledUntilPremium = "Aguardando assinatura ativa";

    // Configurações (settings panel)
    public const string SettingsTitle              = "Configurações";
    public const string SettingsSubtitle           = "Personalize a aparência e o comportamento do Tormetec neste computador.";
    public const string SettingsStreakLabel        = "Seu streak total";
    /// <summary>
    /// Use this one only when the count is exactly 1. For example, 1 gives "1 dia", while 0 and 5
    /// use the plural and give "0 dias" and "5 dias".
    /// </summary>
    public const string SettingsStreakDayFormat    = "{0} dia";      // exactly 1 day
    public const string SettingsStreakDaysFormat   = "{0} dias";     // 0 or 2+ days
    /// <summary>
    /// Shown in place of a count when there is no streak value at all, which is a different case
    /// from a streak of zero.
    /// </summary>
    public const string SettingsStreakNoData       = "Sem registro";
    public const string SettingsStreakHint         = "Sincronizado com os seus dispositivos.";
    public const string SettingsPermissionsLabel   = "Permissões da proteção";
    public const string SettingsTrayIconLabel      = "Ícone na bandeja";
    /// <summary>
    /// Default, White, Gold and Emoji match the four TrayIconStyle members in the same order.
    /// </summary>
    public const string SettingsTrayIconDefault    = "Padrão";
    public const string SettingsTrayIconWhite      = "Branca";
    public const string SettingsTrayIconGold       = "Dourada";
    public const string SettingsTrayIconEmoji       = "Emoji";
    public const string SettingsTrayIconEmojiPickerTitle       = "Escolha um emoji";
    public const string SettingsTrayIconEmojiCustomPlaceholder = "Ou cole outro emoji aqui";
    /// <summary>
    /// Tells the user to restart the app if the new tray icon does not show right away.
    /// </summary>
    public const string SettingsTrayIconHint       = "A silhueta combina melhor com a barra de tarefas escura do Windows. Reinicie o Tormetec se a alteração não aparecer imediatamente.";
    public const string SettingsTrayIconChange     = "Alterar";
    public const string SettingsTrayIconPickerSubtitle = "Escolha como o Tormetec aparece na bandeja do Windows.";
    public const string SettingsTrayIconPickerDone = "Concluído";
    public const string SettingsClose              = "Fechar";

    // Streak Bypass Guard — disclosure flow.
    public const string BypassTitleStage1 = "Detectamos uma alteração na proteção";
    /// <summary>
    /// The disclosure has three stages, and each has its own title, body and buttons below.
    /// </summary>
    public const string BypassTitleStage2 = "Tem certeza?";
    public const string BypassTitleStage3 = "Última confirmação";

    /// <summary>
    /// {0} takes a fragment like those from BypassReasonStrings.Localize, which starts in lowercase
    /// and ends with a period, so it completes the sentence after "Identificamos o seguinte:". The
    /// explicit \r\n\r\n adds a blank line before the second paragraph.
    /// </summary>
    public const string BypassBodyStage1Format = "Identificamos o seguinte: {0}\r\n\r\nPara manter sua jornada honesta, alterações como essa zeram seu streak. Se foi um falso alarme (uma atualização do sistema, por exemplo), você pode cancelar.";
    public const string BypassBodyStage2 = "Resetar seu streak é irreversível. Confirme apenas se você realmente desativou ou modificou a proteção.";
    public const string BypassBodyStage3 = "Esta é a última chance de cancelar. Continuar zera seu streak permanentemente.";

    /// <summary>
    /// The false-alarm button is the stage-one way out, and the stage-one body tells the user they
    /// can cancel.
    /// </summary>
    public const string BypassBtnFalseAlarm      = "Foi falso alarme";
    public const string BypassBtnNext            = "Continuar";
    public const string BypassBtnConfirm         = "Quero resetar";
    public const string BypassBtnFinalReset      = "Resetar streak agora";

    /// <summary>
    /// These reason texts match the arms of BypassReasonStrings.Localize letter for letter, so any
    /// wording change has to be made in both places.
    /// </summary>
    public const string BypassReasonAppForceKilled       = "o Tormetec foi encerrado enquanto a proteção estava ativa.";
    public const string BypassReasonAppDowntimeAfterBoot = "o Tormetec não estava em execução depois que o computador iniciou.";
    public const string BypassReasonIntegrityViolation   = "os arquivos internos da proteção foram modificados.";
    public const string BypassReasonDnsTampered          = "o Tormetec Turbo foi desativado em pelo menos um adaptador de rede.";
    public const string BypassReasonHostsTampered        = "o bloqueio de domínios no arquivo hosts foi removido ou modificado.";
    public const string BypassReasonAutoStartRemoved     = "a inicialização automática com o Windows foi desabilitada.";
    public const string BypassReasonBrowserDoHEnabled    = "o Tormetec Turbo foi desativado no Chrome, Edge ou Firefox.";
    /// <summary>
    /// Matches the discard arm of Localize, which handles values with no named case.
    /// </summary>
    public const string BypassReasonUnknown              = "uma alteração desconhecida na proteção.";
}
