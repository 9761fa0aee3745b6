using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Tormetec.App.Services;
using Tormetec.App.Services.Auth;
using Tormetec.App.Services.Firestore;

namespace Tormetec.App.Views
{
    /// <summary>
    /// Shown whenever a signed-in user has no active subscription. The
    /// protector is paused. Closing it (without subscribing or signing out)
    /// shuts the app down.
    /// </summary>
    public partial class PremiumRequiredWindow : Window
    {
        public PremiumRequiredWindow()
        {
            InitializeComponent();
            ApplyText();
            UpdateSignedInChip();

            // Idle-quit watchdog: if the user walks away from a paywalled
            // window without subscribing, the process would otherwise
            // linger forever.
            _idleQuitTimer = new DispatcherTimer { Interval = IdleQuitAfter };
            _idleQuitTimer.Tick += OnIdleQuitTick;
            _idleQuitTimer.Start();

            // Sync may be null, so the membership subscription is optional; the idle timer runs
            // either way.
            if (Sync != null)
                Sync.MembershipChanged += OnMembershipChanged;
        }

        private static readonly TimeSpan IdleQuitAfter = TimeSpan.FromMinutes(30);
        private readonly DispatcherTimer _idleQuitTimer;

        private AuthService Auth =>
            ((App)Application.Current).Auth;

        private ProtectionSyncService? Sync =>
            ((App)Application.Current).Sync;

        /// <summary>
        /// May be raised off the UI thread, so stopping the DispatcherTimer is marshalled through
        /// Dispatcher.Invoke. Only a transition to active stops it; losing the subscription never
        /// restarts it.
        /// </summary>
        private void OnMembershipChanged()
        {
            if (Sync?.HasActiveSubscription == true)
            {
                Dispatcher.Invoke(() => _idleQuitTimer.Stop());
            }
        }

        /// <summary>
        /// One-shot: the timer is stopped first so a shutdown request is issued at most once. A
        /// subscription that became active after the last MembershipChanged still cancels the quit
        /// here.
        /// </summary>
        private void OnIdleQuitTick(object? sender, EventArgs e)
        {
            _idleQuitTimer.Stop();
            if (Sync?.HasActiveSubscription == true) return;
            if (Application.Current is App app) app.RequestShutdown();
        }

        /// <summary>
        /// Sets the pt-BR texts of the window.
        /// </summary>
        private void ApplyText()
        {
            Title = "Tormetec";
            TitleText.Text = "Continue sua jornada com o Tormetec Premium";
            BodyText.Text = "Para ativar a proteção neste computador, você precisa de uma assinatura Premium do Tormetec. A proteção fica pausada até a renovação.";
            PausedLabelText.Text = "Proteção pausada";
            UpgradeButton.Content = "Assinar o Tormetec Premium";
            SignOutButton.Content = "Sair da conta";
        }

        /// <summary>
        /// "Conectado como &lt;email&gt;" chip. Falls back to the display name,
        /// then the uid, when the session carries no email.
        /// </summary>
        private void UpdateSignedInChip()
        {
            var session = Auth.Current;
            if (session != null)
            {
                // Email wins over display name, then uid; a session with all three null shows
                // "Conectado como " with nothing after it.
                var display = session.Email ?? session.DisplayName ?? session.Uid;
                SignedInAsText.Text = $"Conectado como {display}";
                SignedInAsText.Visibility = Visibility.Visible;
                SignOutButton.Visibility = Visibility.Visible;
            }
            else
            {
                SignedInAsText.Visibility = Visibility.Collapsed;
                SignOutButton.Visibility = Visibility.Collapsed;
            }
        }

        private void OnUpgradeClick(object sender, RoutedEventArgs e)
        {
            // Hand off to the system browser via the payment link, with the
            // user's uid appended to the URL.
            var session = Auth.Current;
            // Without a uid the payment link cannot be tied to the account, so the browser is not
            // opened.
            if (session == null || string.IsNullOrEmpty(session.Uid))
            {
                UpgradeStatusText.Text = "Não foi possível abrir a página de assinatura.";
                UpgradeStatusText.Visibility = Visibility.Visible;
                return;
            }

            UpgradeStatusText.Text = "Abrindo página de assinatura…";
            UpgradeStatusText.Visibility = Visibility.Visible;

            // The uid is escaped as a single path segment, so characters like '/' or '?' cannot
            // change the URL structure.
            var url = PaywallUrlPrefix + Uri.EscapeDataString(session.Uid);
            try
            {
                // UseShellExecute is required on .NET to open a URL in the default browser; with
                // false, Process.Start treats the URL as an executable and throws.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                UpgradeStatusText.Text = "Não foi possível abrir a página de assinatura.";
            }
        }

        private const string PaywallUrlPrefix = "https://pay.rev.cat/PAYMENT_LINK_ID/";

        private async void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            SignOutButton.IsEnabled = false;
            try
            {
                // The inactive push runs before sign-out, while the session still authorizes the
                // write; it is best-effort, so offline or refused the sign-out still goes on.
                if (Sync != null)
                {
                    try { await Sync.PushDesktopInactiveAsync().ConfigureAwait(true); }
                    catch { /* best-effort */ }
                }

                await Auth.SignOutAsync().ConfigureAwait(true);
            }
            catch { /* an async void handler must not throw into the dispatcher; the button is re-enabled */ }
            finally
            {
                SignOutButton.IsEnabled = true;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Order matters: the timer and event handler are released before a possible shutdown
            // request, so neither fires into a closing window.
            base.OnClosing(e);
            _idleQuitTimer.Stop();
            if (Sync != null) Sync.MembershipChanged -= OnMembershipChanged;

            // Closing the premium-required window while it is the main
            // window shuts the app down.
            var app = Application.Current as App;
            // Skipped when shutdown is already underway, which avoids re-entering RequestShutdown
            // from its own window closing.
            if (app == null || app.IsShuttingDown) return;
            // Only the main window ends the app; a secondary instance just closes.
            if (!ReferenceEquals(app.MainWindow, this)) return;
            app.RequestShutdown();
        }
    }
}
