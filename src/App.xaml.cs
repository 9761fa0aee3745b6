using System;
using System.Linq;
using System.Windows;
using Tormetec.App.Services;
using Tormetec.App.Services.Auth;
using Tormetec.App.Services.Firestore;
using Tormetec.App.Services.Protection;
using Tormetec.App.Tray;
using Tormetec.App.Views;

namespace Tormetec.App;

/// <summary>
/// Auth → entitlement → onboarding/paywall gating is driven from here. The tray icon is hidden
/// until the user is authorised, so they never see a half-working state during sign-in or while
/// a paywall is up.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Elevated relaunches must pass this as the first argument, since only e.Args[0] is compared.
    /// </summary>
    public const string ElevatedApplyArg = "--apply-protection";

    private SingleInstance? _singleInstance;
    private UpdateService? _updateService;
    private SendFeedbackWindow? _feedbackWindow;
    /// <summary>
    /// Set and cleared around the awaited check so that a second tray click during the check
    /// returns early.
    /// </summary>
    private bool _manualUpdateCheckBusy;

    internal AuthService Auth { get; } = new();
    internal TrayIcon? Tray { get; private set; }
    internal ProtectionSyncService? Sync { get; private set; }

    /// <summary>
    /// Hands hardened-mode detection/reset to <see cref="BypassCoordinator"/>.
    /// </summary>
    internal BypassCoordinator? Bypass { get; private set; }
    internal FirestoreBridge? Firestore { get; private set; }
    internal UserSuggestionService? Suggestions { get; private set; }

    /// <summary>
    /// True once <see cref="RequestShutdown"/> has been called.
    /// When true, the hardened-mode coordinator must NOT treat the close as a bypass.
    /// </summary>
    public bool IsShuttingDown { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Re-entrant elevation entry: when the app re-execs itself with --apply-protection,
        // do that one job and exit without wiring up the tray, single-instance pipe, auth or
        // Firestore. Without this branch the elevated process shows a second tray icon.
        if (e.Args.Length > 0 && e.Args[0] == ElevatedApplyArg)
        {
            // The worker's return value becomes the process exit code, so the parent that started
            // the elevated process can read the result.
            var code = ElevatedWorker.Run();
            // Marked as shutting down before Shutdown so that anything reading IsShuttingDown
            // treats this exit as deliberate.
            IsShuttingDown = true;
            Shutdown(code);
            return;
        }

        var openedFromUrl = e.Args.FirstOrDefault(a => a.StartsWith("tormetec://", StringComparison.OrdinalIgnoreCase));

        _singleInstance = new SingleInstance();
        if (!_singleInstance.IsFirst)
        {
            // A Tormetec instance is already running. If this launch came through a
            // tormetec:// URL, hand it off to that instance over the named pipe so login
            // completes there. Otherwise it's a plain re-launch: exit silently.
            if (!string.IsNullOrEmpty(openedFromUrl))
            {
                _singleInstance.TryForwardToPrimary(openedFromUrl);
            }

            // The secondary instance releases its guard before exiting, and never reaches the
            // tray, auth or Firestore setup below.
            _singleInstance.Dispose();
            _singleInstance = null;
            IsShuttingDown = true;
            Shutdown();
            return;
        }

        // Re-apply the run-at-login entry if the user moved the install folder.
        AutoStartService.RefreshIfStale();

        // Re-register the watchdog task if its target has drifted from the current install path.
        WatchdogTaskService.RefreshIfStale();

        // Every launch defensively ensures tormetec:// is pointed at this binary.
        UrlSchemeRegistrar.RegisterIfNeeded();

        // Subsequent tormetec:// launches arrive via the named pipe; each one is handed
        // to the dispatcher with Invoke.
        _singleInstance.UrlReceived += url => Dispatcher.Invoke(() => HandleAuthCallbackAsync(url));
        // The handler is attached before the server starts, so a URL forwarded right away has a
        // subscriber.
        _singleInstance.StartPipeServer();

        // The tray icon is created but kept hidden until the user is *fully* authorised — i.e.
        // signed in and with an active subscription. The login window and the paywall present as
        // ordinary windows.
        Tray = new TrayIcon(UserSettingsStore.GetTrayIconStyle(), UserSettingsStore.GetTrayEmoji());
        Tray.OpenRequested += (_, _) => ShowMainWindow();
        Tray.SendFeedbackRequested += (_, _) => ShowSendFeedbackWindow();
        // The returned Task is not awaited; the handler's own finally resets the busy flag.
        Tray.CheckForUpdatesRequested += (_, _) => HandleCheckForUpdatesAsync();

        // Repaint the tray when the user changes its appearance.
        UserSettingsStore.TrayIconStyleChanged += OnTrayIconStyleChanged;

        // Firestore is constructed early so AuthService can attach the bridge before its
        // pending-session restore fires.
        var bridge = new FirestoreBridge(Dispatcher);
        Firestore = bridge;
        // The bridge must be attached before LoadPersistedSession runs further down.
        Auth.AttachBridge(bridge);

        Suggestions = new UserSuggestionService(Auth, bridge);

        // Kick off InitializeAsync eagerly, off the dispatcher so startup isn't blocked.
        _ = Task.Run(async () =>
        {
            try { await bridge.InitializeAsync().ConfigureAwait(false); }
            catch { /* best-effort */ }
        });

        // ProtectionSyncService subscribes to the auth state in its constructor.
        Sync = new ProtectionSyncService(Auth, bridge);
        // Subscribed before the first gate evaluation, so membership data that arrives later
        // re-runs the gate.
        Sync.MembershipChanged += OnMembershipChanged;

        // A lambda rather than the value, so the coordinator reads Sync at the time of use.
        Bypass = new BypassCoordinator(this, () => Sync);

        _updateService = new UpdateService();
        _updateService.Start();

        // Try to restore a previous session; the gating function decides what to show.
        if (Auth.LoadPersistedSession())
        {
            // Auth.StateChanged is not yet subscribed at this point, so a restored session is
            // gated and initialised by these explicit calls.
            EvaluateGateAndShow();

            // Refresh the id token and finish the signed-in setup off the dispatcher.
            _ = Task.Run(InitialiseSignedInBackgroundAsync);
        }
        else
        {
            ShowLogin();
        }

        // Subscribed only after the restore path, so sign-in changes from here on go through
        // OnAuthStateChanged.
        Auth.StateChanged += OnAuthStateChanged;

        // Launch through a tormetec:// URL: complete sign-in with it.
        if (!string.IsNullOrEmpty(openedFromUrl))
        {
            // Fire-and-forget. It runs synchronously on the dispatcher until its first await.
            _ = HandleAuthCallbackAsync(openedFromUrl);
        }
    }

    /// <summary>
    /// Called once Auth has a valid session. Refreshes the id token, then writes the
    /// <c>users/{uid}</c> seed document and runs the bypass startup check.
    /// </summary>
    private async Task InitialiseSignedInBackgroundAsync()
    {
        try
        {
            // Force-refresh the id token first so later calls don't run with a stale JWT.
            await Auth.RefreshIfNeededAsync().ConfigureAwait(false);

            // The refresh can leave the user signed out. In that case the seed write and the
            // bypass check are skipped.
            if (!Auth.IsSignedIn) return;

            // Sync is assigned in OnStartup before any path that reaches this method.
            await Sync!.EnsureUserDocumentAsync().ConfigureAwait(false);

            if (Bypass is not null)
            {
                await Bypass.RunStartupCheckAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // Best-effort.
        }
    }

    private async Task HandleAuthCallbackAsync(string url)
    {
        await Auth.HandleCallbackUrlAsync(url).ConfigureAwait(false);
        if (Auth.IsSignedIn)
        {
            await InitialiseSignedInBackgroundAsync().ConfigureAwait(false);
        }
    }

    private void OnAuthStateChanged()
    {
        // Invoke is synchronous. StateChanged may be raised off the dispatcher, and windows can
        // only be swapped on it.
        Dispatcher.Invoke(() =>
        {
            if (Auth.IsSignedIn)
            {
                EvaluateGateAndShow();
                // Defer any long-running initialisation off the dispatcher so the
                // gating UI becomes responsive immediately.
                _ = Task.Run(InitialiseSignedInBackgroundAsync);
            }
            else
            {
                Sync?.ResetForSignOut();
                // Avoids replacing a login window that is already shown, which would discard its
                // waiting or error state.
                if (MainWindow is not LoginWindow)
                {
                    ShowLogin();
                }
            }
        });
    }

    private void OnMembershipChanged()
    {
        Dispatcher.Invoke(EvaluateGateAndShow);
    }

    /// <summary>
    /// Decides which window to present given the current auth + entitlement state:
    /// <list type="number">
    /// <item>Not signed in → <see cref="LoginWindow"/> (tray hidden).</item>
    /// <item>Membership loaded and no active subscription → <see cref="PremiumRequiredWindow"/> (tray hidden).</item>
    /// <item>Otherwise → <see cref="OnboardingWindow"/> (tray visible).</item>
    /// </list>
    /// </summary>
    private void EvaluateGateAndShow()
    {
        if (!Auth.IsSignedIn)
        {
            if (MainWindow is not LoginWindow)
            {
                ShowLogin();
            }
            return;
        }

        // We may not have membership data yet on the very first post-login event;
        // until it arrives the user is not treated as inactive.
        var sync = Sync;
        // A null Sync or membership that has not loaded yet counts as not inactive. Only a loaded
        // membership without a subscription shows the paywall.
        var inactive = sync is not null
                       && sync.MembershipLoaded
                       && !sync.HasActiveSubscription;
        if (inactive)
        {
            if (MainWindow is not PremiumRequiredWindow) ShowPremiumRequired();
            return;
        }

        // Subscription confirmed (or membership still loading — give the user the benefit
        // of the doubt until the entitlements listener converges): show the tray and the
        // onboarding window.
        if (MainWindow is not OnboardingWindow)
        {
            ShowOnboarding();
        }
    }

    /// <summary>
    /// Unauthenticated state — show the sign-in window and keep the tray hidden so a not-yet-logged-in
    /// user has no clickable surface. Until the user is fully authorised, the login window is their
    /// entire reachable UI.
    /// </summary>
    private void ShowLogin()
    {
        SetTrayVisible(visible: false);
        SwapWindow(new LoginWindow(Auth));
    }

    private void ShowOnboarding()
    {
        SetTrayVisible(visible: true);
        SwapWindow(new OnboardingWindow());
    }

    private void ShowPremiumRequired()
    {
        SetTrayVisible(visible: false);
        SwapWindow(new PremiumRequiredWindow());
    }

    /// <summary>
    /// Single chokepoint for the tray's visibility. The icon itself is created in
    /// <see cref="OnStartup"/>; this only flips the flag.
    /// </summary>
    private void SetTrayVisible(bool visible)
    {
        if (Tray is { } tray) tray.Visible = visible;
    }

    /// <summary>
    /// Replaces the current main window with <paramref name="next"/>. Flips <see cref="System.Windows.Application.MainWindow"/>
    /// BEFORE showing the new window(s) so WPF's "last window closed → exit" rule never sees a state
    /// where neither window is flagged as the main one.
    /// </summary>
    private void SwapWindow(Window next)
    {
        var previous = MainWindow;
        // MainWindow is reassigned before Show and before the old window closes, so there is never
        // a moment with no main window.
        MainWindow = next;
        next.Show();
        next.Activate();

        // Reusing the same instance must not close it.
        if (previous is not null && !ReferenceEquals(previous, next))
        {
            // Closing a LoginWindow here runs its OnClosing, which returns early only because the
            // user is signed in. On the sign-out path the previous window is not a LoginWindow.
            previous.Close();
        }
    }

    /// <summary>
    /// Surfaces the main window if it is currently hidden or minimised and brings it to the
    /// foreground. Called from the tray's open request.
    /// </summary>
    public void ShowMainWindow()
    {
        if (MainWindow is null) return;

        if (!MainWindow.IsVisible) MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized)
        {
            MainWindow.WindowState = WindowState.Normal;
        }
        MainWindow.Activate();
    }

    private void ShowSendFeedbackWindow()
    {
        if (Suggestions is null) return;

        if (_feedbackWindow is not null)
        {
            if (!_feedbackWindow.IsVisible) _feedbackWindow.Show();
            if (_feedbackWindow.WindowState == WindowState.Minimized)
            {
                _feedbackWindow.WindowState = WindowState.Normal;
            }
            _feedbackWindow.Activate();
            return;
        }

        // A fresh window per open; the reference is cleared once that window closes.
        var window = new SendFeedbackWindow();
        // The ReferenceEquals check stops a closing older window from clearing the reference to a
        // newer one.
        window.Closed += (_, _) => { if (ReferenceEquals(_feedbackWindow, window)) _feedbackWindow = null; };
        _feedbackWindow = window;
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// "Verificar atualizações" tray entry. Checks for an update on demand and always asks for
    /// confirmation before applying it. A second click while a check is in flight is ignored.
    /// </summary>
    private async Task HandleCheckForUpdatesAsync()
    {
        if (_manualUpdateCheckBusy) return;
        var service = _updateService;
        if (service is null) return;

        _manualUpdateCheckBusy = true;
        try
        {
            var result = await service.CheckManuallyAsync();
            switch (result.Outcome)
            {
                case UpdateService.ManualCheckOutcome.NotInstalled:
                    System.Windows.MessageBox.Show(
                        "As atualizações automáticas só estão disponíveis na versão instalada do Tormetec.",
                        "Tormetec",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    break;
                case UpdateService.ManualCheckOutcome.UpToDate:
                    System.Windows.MessageBox.Show(
                        "Você já está usando a versão mais recente do Tormetec.",
                        "Tormetec",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    break;
                case UpdateService.ManualCheckOutcome.Failed:
                    System.Windows.MessageBox.Show(
                        "Não foi possível verificar atualizações agora. Verifique sua conexão e tente novamente.",
                        "Tormetec",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                case UpdateService.ManualCheckOutcome.UpdateAvailable:
                    var confirm = System.Windows.MessageBox.Show(
                        $"Uma nova versão do Tormetec está disponível ({result.Version ?? string.Empty}). Deseja baixar e instalar agora? O app será reiniciado.",
                        "Atualização disponível",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (confirm != MessageBoxResult.Yes) break;
                    // With no token there is nothing to apply, so the dialog ends without a
                    // message.
                    if (result.Token is null) break;

                    try
                    {
                        await service.ApplyAsync(result.Token);
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show(
                            "Não foi possível verificar atualizações agora. Verifique sua conexão e tente novamente.",
                            "Tormetec",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    break;
            }
        }
        finally
        {
            // The finally block re-arms the menu entry even if the check throws.
            _manualUpdateCheckBusy = false;
        }
    }

    private void OnTrayIconStyleChanged()
    {
        // The store may raise this from a background task — hop back onto the dispatcher
        // before touching the tray.
        Dispatcher.Invoke(() =>
        {
            Tray?.ApplyAppearance(
                UserSettingsStore.GetTrayIconStyle(),
                UserSettingsStore.GetTrayEmoji());
        });
    }

    /// <summary>
    /// Centralised clean shutdown. Notifies the bypass coordinator, pushes the desktop-inactive
    /// state, disposes the tray icon, single-instance guard, update service and Firestore, and
    /// triggers <see cref="System.Windows.Application.Shutdown()"/>. Idempotent.
    /// </summary>
    public void RequestShutdown()
    {
        // Only the first call does the work, so the window-close handler and other callers can all
        // invoke this.
        if (IsShuttingDown) return;
        IsShuttingDown = true;

        try { Bypass?.OnAppShuttingDown(); } catch { /* best-effort */ }

        // Give the desktop-inactive write up to 1.5 s to land before shutting down.
        try
        {
            // This blocks the calling thread for at most 1.5 s. A timeout is not an error and
            // shutdown continues.
            Sync?.PushDesktopInactiveAsync().Wait(TimeSpan.FromMilliseconds(1500));
        }
        catch { /* best-effort */ }

        Tray?.Dispose();
        Tray = null;

        _singleInstance?.Dispose();
        _singleInstance = null;

        _updateService?.Dispose();
        _updateService = null;

        Firestore?.Dispose();
        Firestore = null;

        // Shutdown leads to OnExit, which repeats the disposals. The fields are already null, so
        // the null-conditional calls skip them there.
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This also runs after RequestShutdown, so OnAppShuttingDown can be called twice in one
        // exit.
        try { Bypass?.OnAppShuttingDown(); } catch { /* best-effort */ }

        // Belt-and-braces: even if RequestShutdown wasn't called (Application.Shutdown from
        // elsewhere), release the tray icon here too.
        Tray?.Dispose();
        Tray = null;

        _singleInstance?.Dispose();
        _singleInstance = null;

        _updateService?.Dispose();
        _updateService = null;

        Firestore?.Dispose();
        Firestore = null;
        base.OnExit(e);
    }
}
