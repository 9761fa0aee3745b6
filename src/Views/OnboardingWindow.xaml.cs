/*
 * Shows whether three local protections are in place (auto-start, network, and the hosts
 * blocklist) and applies the missing ones when the user asks. The window switches between an
 * onboarding view and a protected view, tracked by _isProtected. In the protected view a
 * one-minute timer redraws the streak text and the day bar from the sync service's remote
 * activation time. Events from the sync service, the bypass coordinator and the settings store are
 * marshalled to the UI thread through Dispatcher.Invoke, and OnClosed unsubscribes all of them.
 * Closing only hides the window unless the app is shutting down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Globalization;
using Tormetec.App.Services;
using Tormetec.App.Services.Auth;
using Tormetec.App.Services.Firestore;
using Tormetec.App.Services.Protection;
using Tormetec.App.Tray;
using Tormetec.App.Views.Components;

namespace Tormetec.App.Views;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Services are read from the running App on each access rather than cached; Sync and Bypass
    /// are nullable, so each use below checks them first.
    /// </summary>
    private AuthService Auth => ((App)Application.Current).Auth;
    private ProtectionSyncService? Sync => ((App)Application.Current).Sync;
    private BypassCoordinator? Bypass => ((App)Application.Current).Bypass;

    /// <summary>
    /// One badge per protection card, plus an aggregate badge for the protected view; OnEnableClick
    /// reads their State to decide which steps still have to run, so badge state doubles as the
    /// record of what is applied.
    /// </summary>
    private readonly StatusBadge _autoStartBadge = new();
    private readonly StatusBadge _networkBadge = new();
    private readonly StatusBadge _hostsBadge = new();
    private readonly StatusBadge _aggregateBadge = new();

    // Single tick that drives the streak value AND the day progress bar fill.
    private readonly System.Windows.Threading.DispatcherTimer _streakTimer =
        new() { Interval = TimeSpan.FromMinutes(1) };

    // Loaded once at window construction.
    private readonly ProtectionState _state = ProtectionStateStore.Load();

    // Single pt-BR formatter for the window.
    private static readonly CultureInfo PtBR = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Wires the badges, previews and subscriptions; the view itself is chosen only on Loaded.
    /// </summary>
    public OnboardingWindow()
    {
        InitializeComponent();
        // Base text is set first; EnterOnboardingState and EnterProtectedState later overwrite the
        // header and button text for their view.
        ApplyText();

        AutoStartBadge.Content = _autoStartBadge;
        NetworkBadge.Content = _networkBadge;
        HostsBadge.Content = _hostsBadge;
        AggregatePermissionsBadge.Content = _aggregateBadge;

        // Row previews use the shared tray preview images.
        RowPreviewWhiteImage.Source = TrayPreviewImages.White;
        RowPreviewGoldImage.Source = TrayPreviewImages.Gold;
        RefreshTrayIconRow();

        UpdateSignedInChip();
        // Draws the streak once now; the timer handler only keeps it current after
        // EnterProtectedState starts the timer.
        RefreshStreakText();
        _streakTimer.Tick += (_, _) => RefreshStreakText();

        // Service checks and the choice of view are deferred until the window has loaded.
        Loaded += (_, _) => InitialiseFromCurrentState();

        // Both sync events route to the same handler, and every subscription here is removed in
        // OnClosed.
        if (Sync is not null)
        {
            Sync.Updated += OnRemoteSyncUpdated;
            Sync.MembershipChanged += OnRemoteSyncUpdated;
        }

        if (Bypass is not null)
        {
            Bypass.ProtectionDeactivated += OnProtectionDeactivatedByBypass;
        }

        UserSettingsStore.TrayIconStyleChanged += OnTrayAppearanceChanged;
    }

    /// <summary>
    /// Reloads only StartedAtUtc from the store into the cached _state, rechecks each service, and
    /// drops back to the onboarding view; the other _state fields keep the values loaded at
    /// construction.
    /// </summary>
    private void OnProtectionDeactivatedByBypass()
    {
        Dispatcher.Invoke(() =>
        {
            _state.StartedAtUtc = ProtectionStateStore.Load().StartedAtUtc;

            _autoStartBadge.SetState(AutoStartService.IsEnabled() ? BadgeState.Active : BadgeState.Pending);
            // Network counts as applied only when both DNS protection and the browser DoH policy
            // report applied, the same rule used on load and after an apply.
            var networkActive = DnsProtectionService.IsApplied() && BrowserDoHPolicyService.IsApplied();
            _networkBadge.SetState(networkActive ? BadgeState.Active : BadgeState.Pending);
            _hostsBadge.SetState(HostsBlocklistService.IsApplied() ? BadgeState.Active : BadgeState.Pending);

            EnterOnboardingState();
        });
    }

    private void ApplyText()
    {
        Title = "Tormetec";
        HeaderTitle.Text = "Ative a proteção do Tormetec";
        HeaderSubtitle.Text = "Para proteger este computador, o Tormetec precisa de algumas permissões. Tudo é aplicado de uma só vez.";

        // Section labels are uppercased with the invariant culture, so the casing does not depend
        // on the current culture.
        StreakLabel.Text = "Seu streak total".ToUpperInvariant();
        StreakHintText.Text = "Sincronizado com os seus dispositivos.";
        PermissionsLabel.Text = "Permissões da proteção".ToUpperInvariant();
        AggregatePermissionsText.Text = "Permissões da proteção";

        AutoStartTitle.Text = "Iniciar com o Windows";
        AutoStartBody.Text = "Mantém a proteção sempre ativa, inclusive após reiniciar o PC.";
        AutoStartHint.Text = "Não exige permissão de administrador.";

        NetworkTitle.Text = "Ativar Tormetec Turbo";
        NetworkBody.Text = "Liga o Tormetec Turbo neste computador — uma camada extra de proteção que bloqueia conteúdo adulto na origem em todos os navegadores.";
        NetworkHint.Text = "Exige permissão de administrador (UAC).";

        HostsTitle.Text = "Bloquear domínios prejudiciais";
        HostsBody.Text = "Adiciona uma lista de domínios protegidos ao arquivo hosts do Windows como camada extra de proteção.";
        HostsHint.Text = "Exige permissão de administrador (UAC).";

        TrayIconRowLabel.Text = "Ícone na bandeja";
        TrayIconChangeButton.Content = "Alterar";
        // Assign each button's label once, at init. Their IsEnabled isn't
        // touched here.
        EnableButton.Content = "Permitir e ativar proteção";
        LearnMoreButton.Content = "O que isso significa?";
        SignOutButton.Content = "Sair da conta";
    }

    private void UpdateSignedInChip()
    {
        var session = Auth.Current;
        if (session is not null)
        {
            // The first non-null of email, display name and uid is shown.
            var label = session.Email ?? session.DisplayName ?? session.Uid;
            SignedInAsText.Text = string.Format(PtBR, "Conectado como {0}", label);
            SignedInAsText.Visibility = Visibility.Visible;
            SignOutButton.Visibility = Visibility.Visible;
        }
        else
        {
            SignedInAsText.Visibility = Visibility.Collapsed;
            SignOutButton.Visibility = Visibility.Collapsed;
        }
    }

    private void InitialiseFromCurrentState()
    {
        var autoStartActive = AutoStartService.IsEnabled();
        var networkActive = DnsProtectionService.IsApplied() && BrowserDoHPolicyService.IsApplied();
        var hostsActive = HostsBlocklistService.IsApplied();

        _autoStartBadge.SetState(autoStartActive ? BadgeState.Active : BadgeState.Pending);
        _networkBadge.SetState(networkActive ? BadgeState.Active : BadgeState.Pending);
        _hostsBadge.SetState(hostsActive ? BadgeState.Active : BadgeState.Pending);

        // The protected view is entered only when all three checks pass; any single missing
        // protection leaves the user in onboarding.
        if (autoStartActive && networkActive && hostsActive)
        {
            var startedAt = ProtectionStateStore.EnsureStartedAt(_state);

            EnterProtectedState(startedAt);
            // Fire-and-forget cloud push: the UI does not wait for it, and because the task is
            // discarded, an exception thrown inside it is not observed here.
            _ = Task.Run(async () =>
            {
                if (Sync is null)
                {
                    return;
                }

                await Sync.PushDesktopActiveAsync(startedAt).ConfigureAwait(false);
            });
        }
        else
        {
            EnterOnboardingState();
        }
    }

    private void RefreshStreakText()
    {
        // The streak is the length of the current protected window,
        // measured against the cloud-side activation instant cached in
        // ProtectionSyncService. Until remote has delivered a value (e.g.
        // first launch before the initial poll lands, or signed out) the
        // window shows "Sem registro" instead.
        var remoteActivatedAt = Sync?.RemoteProtectionActivatedAtUtc;
        // Example: remote activation 5 days 12 hours ago gives TotalDays 5.5, so the text is "5
        // dias", dayProgress is 0.5, and the bar fills half its width.
        DateTime startedAt;
        if (remoteActivatedAt is { } remoteDate)
        {
            startedAt = remoteDate;
        }
        else
        {
            StreakValueText.Text = "Sem registro";
            // Day bar hidden — without a trustworthy anchor it is better not to
            // draw it than to overrun 24h of progress. It comes back when the
            // backend's initial sync arrives.
            StreakDayProgressTrack.Visibility = Visibility.Collapsed;
            return;
        }

        var delta = DateTime.UtcNow - startedAt;
        // Clock skew can make started_at appear ahead of now; clamp so we never show negatives.
        if (delta < TimeSpan.Zero)
        {
            delta = TimeSpan.Zero;
        }

        // The cast truncates, and delta is never negative here, so this is whole elapsed days;
        // exactly 1 picks the singular format.
        var totalDays = (int)delta.TotalDays;
        StreakValueText.Text = string.Format(PtBR, totalDays == 1 ? "{0} dia" : "{0} dias", totalDays);

        // Progress toward the next day milestone, normalised 0..1.
        // 0.5 means the user is exactly halfway between day 5 and day 6,
        // so the bar shows half of its width.
        var dayProgress = delta.TotalDays - totalDays;
        if (dayProgress < 0.0)
        {
            dayProgress = 0.0;
        }
        else if (dayProgress > 1.0)
        {
            dayProgress = 1.0;
        }

        // Star widths split the track in proportion, so 0.25 and 0.75 fill a quarter of the bar.
        StreakDayProgressFillColumn.Width = new GridLength(dayProgress, GridUnitType.Star);
        StreakDayProgressRestColumn.Width = new GridLength(1.0 - dayProgress, GridUnitType.Star);
        StreakDayProgressTrack.Visibility = Visibility.Visible;
    }

    private void EnterOnboardingState()
    {
        // Must be cleared before ApplyMembershipGate runs below, since that method returns early
        // while _isProtected is true.
        _isProtected = false;
        _streakTimer.Stop();
        CardsPanel.Visibility = Visibility.Visible;
        AggregatePermissionsCard.Visibility = Visibility.Collapsed;
        LearnMoreButton.Visibility = Visibility.Visible;

        HeaderTitle.Text = "Ative a proteção do Tormetec";
        HeaderSubtitle.Text = "Para proteger este computador, o Tormetec precisa de algumas permissões. Tudo é aplicado de uma só vez.";
        // If an apply is still in flight, the in-progress label is kept so this view change does
        // not mislabel the running operation.
        EnableButton.Content = _isApplying ? "Aplicando…" : "Permitir e ativar proteção";
        EnableButton.Visibility = Visibility.Visible;

        ApplyMembershipGate();
    }

    private void ApplyMembershipGate()
    {
        // Gating-only pass: never touches the enable button while an apply
        // is running — that flow owns it for its own lifecycle. Returning
        // early on _isApplying keeps the two owners from fighting over the
        // same widget mid-write.
        if (_isApplying || _isProtected)
        {
            return;
        }
        // Membership state doesn't gate this button — apply
        // may run before the first sync finishes.
        // SignOutButton always stays clickable regardless of this.
        EnableButton.IsEnabled = true;
        // Restores the onboarding subtitle on every gate pass, including each sync update while
        // not protected or applying.
        HeaderSubtitle.Text =
            "Para proteger este computador, o Tormetec precisa de algumas permissões. Tudo é aplicado de uma só vez.";
    }

    private void EnterProtectedState(DateTime startedAtUtc)
    {
        // Also makes OnEnableClick treat the same button as a hide-to-tray action.
        _isProtected = true;
        CardsPanel.Visibility = Visibility.Collapsed;
        AggregatePermissionsCard.Visibility = Visibility.Visible;
        _aggregateBadge.SetState(BadgeState.Active);
        LearnMoreButton.Visibility = Visibility.Collapsed;

        HeaderTitle.Text = "Você está protegido";
        HeaderSubtitle.Text = "O Tormetec está bloqueando conteúdo prejudicial neste computador.";
        EnableButton.Content = "Fechar para a bandeja";

        RefreshStreakText();
        // The immediate refresh above means the text is current without waiting for the first
        // one-minute tick.
        _streakTimer.Start();
    }

    private void OnRemoteSyncUpdated()
    {
        // Invoke blocks the raising thread until the UI work finishes, so streak, chip and gate
        // are updated together.
        Dispatcher.Invoke(() =>
        {
            RefreshStreakText();
            UpdateSignedInChip();
            ApplyMembershipGate();
        });
    }

    private void OnTrayAppearanceChanged()
    {
        Dispatcher.Invoke(RefreshTrayIconRow);
    }

    private void RefreshTrayIconRow()
    {
        // Exactly one of the four previews is visible for a known style; a style matching none of
        // them collapses all four.
        var style = UserSettingsStore.GetTrayIconStyle();

        RowPreviewDefault.Visibility = style == TrayIconStyle.Default ? Visibility.Visible : Visibility.Collapsed;
        RowPreviewWhite.Visibility = style == TrayIconStyle.White ? Visibility.Visible : Visibility.Collapsed;
        RowPreviewGold.Visibility = style == TrayIconStyle.Gold ? Visibility.Visible : Visibility.Collapsed;
        RowPreviewEmoji.Visibility = style == TrayIconStyle.Emoji ? Visibility.Visible : Visibility.Collapsed;

        if (style == TrayIconStyle.Emoji)
        {
            var emoji = UserSettingsStore.GetTrayEmoji();
            // When no image loads for the stored emoji, the raw emoji text is shown instead.
            var img = TwemojiAssets.TryLoad(emoji);
            if (img is not null)
            {
                RowPreviewEmojiImage.Source = img;
                RowPreviewEmojiImage.Visibility = Visibility.Visible;
                RowPreviewEmojiText.Visibility = Visibility.Collapsed;
            }
            else
            {
                RowPreviewEmojiText.Text = emoji;
                RowPreviewEmojiText.Visibility = Visibility.Visible;
                RowPreviewEmojiImage.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void OnTrayIconChangeClick(object sender, RoutedEventArgs e)
    {
        var picker = new TrayIconPickerWindow { Owner = this };
        // ShowDialog blocks until the picker closes, so the refresh after it picks up whatever was
        // chosen.
        picker.ShowDialog();
        RefreshTrayIconRow();
    }

    /// <summary>
    /// _isApplying guards against re-entry during the async apply; _isProtected selects the current
    /// view and what the enable button does.
    /// </summary>
    private bool _isApplying;
    private bool _isProtected;

    /// <summary>
    /// The single button means three things: hide when protected, ignore while applying, otherwise
    /// apply whatever is missing.
    /// </summary>
    private async void OnEnableClick(object sender, RoutedEventArgs e)
    {
        if (_isProtected)
        {
            Hide();
            return;
        }

        if (_isApplying)
        {
            return;
        }

        // A click short-circuits when membership is loaded but there is
        // no active subscription.
        if (Sync is { MembershipLoaded: true } && !Sync.HasActiveSubscription)
        {
            return;
        }

        // Set before the first await, so a second click during the await hits the _isApplying
        // check and returns.
        _isApplying = true;
        EnableButton.IsEnabled = false;
        EnableButton.Content = "Aplicando…";
        ErrorText.Visibility = Visibility.Collapsed;

        try
        {
            // Only a step whose badge is not Active runs, so a retry after a partial failure skips
            // the steps that already succeeded.
            if (_autoStartBadge.State != BadgeState.Active)
            {
                _autoStartBadge.SetState(BadgeState.Working);
                var ok = await Task.Run(AutoStartService.Enable);
                _autoStartBadge.SetState(ok ? BadgeState.Active : BadgeState.Failed);
            }

            if (_networkBadge.State != BadgeState.Active || _hostsBadge.State != BadgeState.Active)
            {
                if (_networkBadge.State != BadgeState.Active)
                {
                    _networkBadge.SetState(BadgeState.Working);
                }

                if (_hostsBadge.State != BadgeState.Active)
                {
                    _hostsBadge.SetState(BadgeState.Working);
                }

                // Network and hosts are both handled by this one elevated run, which starts if
                // either is not yet active.
                var result = await Task.Run(ElevationLauncher.RunApplyProtection);

                // Because && binds tighter than ||, success needs both flags in the result;
                // failing that, a live recheck of both services still counts. Example:
                // NetworkApplied true and BrowserDoHApplied false, but both services report
                // applied, gives Active.
                var applied = result.NetworkApplied && result.BrowserDoHApplied
                              || (DnsProtectionService.IsApplied() && BrowserDoHPolicyService.IsApplied());
                _networkBadge.SetState(applied ? BadgeState.Active : BadgeState.Failed);

                _hostsBadge.SetState(result.HostsApplied || HostsBlocklistService.IsApplied()
                    ? BadgeState.Active : BadgeState.Failed);

                // A failed result with an empty message shows no error text; only the badges
                // reflect the failure.
                if (!result.Success && !string.IsNullOrEmpty(result.ErrorMessage))
                {
                    ErrorText.Text = result.ErrorMessage;
                    ErrorText.Visibility = Visibility.Visible;
                }
            }

            // If any badge ended Failed, the window stays in onboarding with the failed badges
            // visible for a retry.
            if (_autoStartBadge.State == BadgeState.Active
                && _networkBadge.State == BadgeState.Active
                && _hostsBadge.State == BadgeState.Active)
            {
                var startedAt = ProtectionStateStore.EnsureStartedAt(_state);

                EnterProtectedState(startedAt);

                // Local state is the source of truth for the UI; cloud is a best-effort mirror
                // so other devices and the portal can see the parent is protected.
                if (Sync is not null)
                {
                    _ = Task.Run(async () =>
                    {
                        await Sync.PushDesktopActiveAsync(startedAt).ConfigureAwait(false);
                    });
                }

                // The bypass coordinator is told about activation only after the protected view is
                // in place.
                Bypass?.OnProtectionActivated();
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Não foi possível aplicar a proteção. Tente novamente. (" + ex.Message + ")";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Always re-enables the button; the label is reset only in onboarding, since the
            // protected view set its own label.
            _isApplying = false;
            EnableButton.IsEnabled = true;
            if (!_isProtected)
            {
                EnableButton.Content = "Permitir e ativar proteção";
            }
        }
    }

    private async void OnSignOutClick(object sender, RoutedEventArgs e)
    {
        // Disabled for the duration, so repeated clicks cannot start overlapping sign-outs.
        SignOutButton.IsEnabled = false;
        try
        {
            if (Sync is not null)
            {
                // Marks this device inactive before signing out, while the session needed for that
                // write still exists; best-effort, so offline or refused the sign-out still goes on.
                try { await Sync.PushDesktopInactiveAsync(); }
                catch { /* best-effort */ }
            }

            await Auth.SignOutAsync();
        }
        catch { /* an async void handler must not throw into the dispatcher; the button is re-enabled */ }
        finally
        {
            SignOutButton.IsEnabled = true;
        }
    }

    private void OnLearnMoreClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution hands the link to the system's default handler; any failure is
            // swallowed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.product-site.example/permissions",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The static settings event and the service events would otherwise keep a reference to
        // this closed window through its handlers.
        _streakTimer.Stop();
        if (Sync is not null)
        {
            Sync.Updated -= OnRemoteSyncUpdated;
            Sync.MembershipChanged -= OnRemoteSyncUpdated;
        }

        if (Bypass is not null)
        {
            Bypass.ProtectionDeactivated -= OnProtectionDeactivatedByBypass;
        }

        UserSettingsStore.TrayIconStyleChanged -= OnTrayAppearanceChanged;
        base.OnClosed(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A normal close is cancelled and turned into Hide; the close goes through only during
        // shutdown, or when the current application is not an App.
        if (Application.Current is App app && !app.IsShuttingDown)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }
}
