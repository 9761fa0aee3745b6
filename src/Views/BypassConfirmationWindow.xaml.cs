using System.Globalization;
using System.Windows;
using Tormetec.App.Resources;
using Tormetec.App.Services.Protection;

namespace Tormetec.App.Views;

/// <summary>
/// Three-stage modal that asks the user to confirm a detected protection bypass before
/// the app zeroes their streak.
/// </summary>
internal partial class BypassConfirmationWindow : Window
{
    private static readonly CultureInfo PtBR = CultureInfo.GetCultureInfo("pt-BR");

    public bool ResetConfirmed { get; private set; }

    private readonly BypassReason _reason;
    /// <summary>
    /// Runs from 1 to 3. The default branch of RenderStage renders stage 3.
    /// </summary>
    private int _stage = 1;

    public BypassConfirmationWindow(BypassReason reason)
    {
        InitializeComponent();
        _reason = reason;
        RenderStage();
    }

    private void RenderStage()
    {
        switch (_stage)
        {
            case 1:
                TitleText.Text = "Detectamos uma alteração na proteção";
                BodyText.Text = string.Format(PtBR,
                    "Identificamos o seguinte: {0}\r\n\r\n" +
                    "Para manter sua jornada honesta, alterações como essa zeram seu streak. " +
                    "Se foi um falso alarme (uma atualização do sistema, por exemplo), você pode cancelar.",
                    BypassReasonStrings.Localize(_reason));
                PrimaryButton.Content = "Continuar";
                // FindResource throws if the style key cannot be resolved from this window's
                // resources.
                PrimaryButton.Style = (Style)FindResource("PrimaryButtonStyle");
                break;
            case 2:
                TitleText.Text = "Tem certeza?";
                BodyText.Text = "Resetar seu streak é irreversível. Confirme apenas se você realmente desativou ou modificou a proteção.";
                PrimaryButton.Content = "Quero resetar";
                PrimaryButton.Style = (Style)FindResource("PrimaryButtonStyle");
                break;
            default:
                TitleText.Text = "Última confirmação";
                BodyText.Text = "Esta é a última chance de cancelar. Continuar zera seu streak permanentemente.";
                PrimaryButton.Content = "Resetar streak agora";
                PrimaryButton.Style = (Style)FindResource("DangerButtonStyle");
                break;
        }

        CancelButton.Content = "Foi falso alarme";
        StageIndicator.Text = $"Etapa {_stage} de 3";
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        // Only a click on the third stage confirms. Earlier clicks just advance the stage.
        if (_stage < 3)
        {
            _stage++;
            RenderStage();
            return;
        }

        // Set before the deferred close, so a caller reading it after ShowDialog returns sees
        // true.
        ResetConfirmed = true;
        // Disable controls so a stray second click can't re-enter while the close is pending.
        PrimaryButton.IsEnabled = false;
        CancelButton.IsEnabled = false;

        // Routed through the dispatcher (Background priority leaves the current
        // message pump free to finish processing this click event before we close)
        // so we are not mutating the window from within its own click handler.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            // Setting DialogResult requires that the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }));
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancel is accepted at any stage and always means no reset.
        ResetConfirmed = false;
        DialogResult = false;
        Close();
    }
}
