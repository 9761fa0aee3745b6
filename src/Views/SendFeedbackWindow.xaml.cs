/*
 * Collects a free-text suggestion and submits it through the app's suggestion service.
 * OnSubmitClick trims and validates the text, locks both buttons behind the _submitting flag,
 * awaits the service and maps its result to an inline error or to the thank-you panel. The finally
 * block unlocks the form on every path. Editing the text hides any shown error, and both Cancel
 * and the dismiss button just close the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tormetec.App.Services.Firestore;

namespace Tormetec.App.Views
{
    /// <summary>
    /// Window for the "Enviar Sugestão" form: textarea + Cancel + Enviar,
    /// then a centered "Obrigado!" success state.
    ///
    /// Submission goes through UserSuggestionService.
    /// </summary>
    public partial class SendFeedbackWindow : Window
    {
        /// <summary>
        /// Read from the App on every access. A null value is reported to the user as not being
        /// signed in.
        /// </summary>
        private static UserSuggestionService? Service => ((App)Application.Current).Suggestions;

        /// <summary>
        /// Set only after validation passes and cleared in the finally block, so a second click
        /// during the await returns at once.
        /// </summary>
        private bool _submitting;

        public SendFeedbackWindow()
        {
            InitializeComponent();
            ApplyText();
            Loaded += (_, _) => SuggestionInput.Focus();
        }

        private void ApplyText()
        {
            Title = "Enviar Sugestão";
            HeaderTitle.Text = "Enviar sugestão";
            HeaderHint.Text = "Conte o que podemos melhorar ou o que gostaria de ver no app.";
            // Invariant upper-casing keeps the label the same on every system culture.
            FieldLabel.Text = "Sugestão".ToUpperInvariant();
            CancelButton.Content = "Cancelar";
            SubmitButton.Content = "Enviar";
            ThankYouTitle.Text = "Obrigado!";
            ThankYouBody.Text = "Sua sugestão foi recebida e será analisada em breve. Obrigado por compartilhar.";
            ThankYouDismissButton.Content = "Entendi";
        }

        private void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            if (ErrorText.Visibility == Visibility.Visible)
                ErrorText.Visibility = Visibility.Collapsed;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

        private async void OnSubmitClick(object sender, RoutedEventArgs e)
        {
            if (_submitting) return;

            // A null Text becomes empty. Whitespace-only input trims to length 0 and is rejected
            // without calling the service, while "  ideia  " would be sent as "ideia".
            var trimmed = SuggestionInput.Text?.Trim() ?? "";
            if (trimmed.Length == 0)
            {
                ShowError("Escreva sua sugestão antes de enviar.");
                return;
            }

            _submitting = true;
            SubmitButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            SubmitButton.Content = "Enviando…";
            ErrorText.Visibility = Visibility.Collapsed;

            try
            {
                var svc = Service;
                if (svc == null)
                {
                    ShowError("Você precisa estar conectado para enviar.");
                    // This return still runs the finally block, so the buttons and the flag are
                    // restored.
                    return;
                }

                // ConfigureAwait(true) resumes on the UI thread, which the switch and the finally
                // block need because they touch controls.
                var result = await svc.SubmitAsync(trimmed).ConfigureAwait(true);
                switch (result)
                {
                    case UserSuggestionService.SubmitResult.Ok:
                        ShowThankYou();
                        break;
                    case UserSuggestionService.SubmitResult.Empty:
                        ShowError("Escreva sua sugestão antes de enviar.");
                        break;
                    case UserSuggestionService.SubmitResult.NotSignedIn:
                        ShowError("Você precisa estar conectado para enviar.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The typed text stays in place and the finally block re-enables the form, so the
                // user can retry.
                ShowError($"Erro de rede: {ex.Message}");
            }
            finally
            {
                _submitting = false;
                SubmitButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                SubmitButton.Content = "Enviar";
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void ShowThankYou()
        {
            FormPanel.Visibility = Visibility.Collapsed;
            ThankYouPanel.Visibility = Visibility.Visible;
            ThankYouDismissButton.Focus();
        }

        private void OnDismissClick(object sender, RoutedEventArgs e) => Close();
    }
}
