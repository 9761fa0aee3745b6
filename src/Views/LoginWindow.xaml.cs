using System;
using System.ComponentModel;
using System.Windows;
using Tormetec.App.Services.Auth;

namespace Tormetec.App.Views;

/// <summary>
/// Pre-auth window. Lives at the START of the app's state machine and is replaced (not overlaid)
/// by the next screen on success. The user's only action here is one click — the sign-in flow is
/// hosted in the system browser.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly AuthService _auth;

    public LoginWindow(AuthService auth)
    {
        InitializeComponent();
        _auth = auth;
        ApplyText();

        _auth.Error += OnAuthError;
        // Subscribed here and removed in OnClosed. App creates a new LoginWindow each time, and a
        // closed one must stop reacting to auth events.
        _auth.StateChanged += OnAuthStateChanged;
    }

    private void ApplyText()
    {
        Title = "Tormetec";
        TitleText.Text = "Entre na sua conta";
        SubtitleText.Text = "Use a mesma conta usada no app do iPhone para sincronizar sua jornada.";
        SignInButton.Content = "Entrar com Google ou Apple";
        HintText.Text = "O navegador será aberto para você concluir o login. Volte aqui depois.";
        CancelButton.Content = "Cancelar";
    }

    private void OnSignInClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        EnterWaitingState();
        // The button stays disabled until StateChanged or Error re-arms it, or until Cancel is
        // pressed.
        _auth.StartSignIn();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Nothing is sent to AuthService, so a callback that still arrives from the browser can
        // complete the sign-in.
        ExitWaitingState();
        // Only re-arm the button — the window stays open so the user can try again or
        // close manually.
    }

    private void EnterWaitingState()
    {
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Aguardando navegador…";
        CancelButton.Visibility = Visibility.Visible;
    }

    private void ExitWaitingState()
    {
        SignInButton.IsEnabled = true;
        SignInButton.Content = "Entrar com Google ou Apple";
        CancelButton.Visibility = Visibility.Collapsed;
    }

    private void OnAuthStateChanged()
    {
        // Auth events may arrive off the UI thread, and controls may only be touched on the
        // dispatcher.
        Dispatcher.Invoke(() =>
        {
            if (_auth.IsSignedIn)
            {
                // The App decides what to open next; OnClosing skips the shutdown path
                // because the user is signed in.
                Close();
            }
            else
            {
                // Re-arm rather than leaving the button disabled forever.
                ExitWaitingState();
            }
        });
    }

    private void OnAuthError(string message)
    {
        // Any error re-enables sign-in so the user can retry from the same window.
        Dispatcher.Invoke(() =>
        {
            ErrorText.Text = "Erro: " + message;
            ErrorText.Visibility = Visibility.Visible;
            ExitWaitingState();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        _auth.Error -= OnAuthError;
        _auth.StateChanged -= OnAuthStateChanged;
        base.OnClosed(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Closing the login window (user dismissed without signing in) must reach App's
        // main-window guard — otherwise the process lives on with no reachable surface.
        // RequestShutdown is idempotent; the auth-success path above closes via Close()
        // and the IsSignedIn guard skips this branch so the swap path is undisturbed.
        if (_auth.IsSignedIn) return;
        // Skipped when the App is already shutting down, for example when RequestShutdown itself
        // is closing this window.
        if (System.Windows.Application.Current is App app && !app.IsShuttingDown)
        {
            app.RequestShutdown();
        }
    }
}
