using System.Windows;
using System.Windows.Controls;
using Tormetec.App.Services;
using Tormetec.App.Tray;

namespace Tormetec.App.Views;

/// <summary>
/// Picks the tray icon's look. Every choice is written at once through UserSettingsStore, whose
/// change event repaints the tray and the onboarding row.
/// </summary>
public partial class TrayIconPickerWindow : Window
{
    public TrayIconPickerWindow()
    {
        InitializeComponent();
        ApplyText();

        var style = UserSettingsStore.GetTrayIconStyle();
        DefaultOption.IsChecked = style == TrayIconStyle.Default;
        WhiteOption.IsChecked = style == TrayIconStyle.White;
        GoldOption.IsChecked = style == TrayIconStyle.Gold;
        EmojiOption.IsChecked = style == TrayIconStyle.Emoji;
        EmojiPanel.IsEnabled = style == TrayIconStyle.Emoji;
    }

    private void ApplyText()
    {
        Title = "Configurações";
        HeaderTitle.Text = "Ícone na bandeja";
        HeaderSubtitle.Text = "Escolha como o Tormetec aparece na bandeja do Windows.";
        DefaultOption.Content = "Padrão";
        WhiteOption.Content = "Branca";
        GoldOption.Content = "Dourada";
        EmojiOption.Content = "Emoji";
        EmojiPickerTitle.Text = "Escolha um emoji";
        CustomEmojiLabel.Text = "Ou cole outro emoji aqui";
        HintText.Text = "A silhueta combina melhor com a barra de tarefas escura do Windows. Reinicie o Tormetec se a alteração não aparecer imediatamente.";
        DoneButton.Content = "Concluído";
    }

    private void OnStyleChecked(object sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent, before the panel exists.
        if (EmojiPanel is null) return;

        var style = sender == WhiteOption ? TrayIconStyle.White
            : sender == GoldOption ? TrayIconStyle.Gold
            : sender == EmojiOption ? TrayIconStyle.Emoji
            : TrayIconStyle.Default;
        EmojiPanel.IsEnabled = style == TrayIconStyle.Emoji;
        UserSettingsStore.SetTrayIconStyle(style);
    }

    private void OnEmojiClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Content: string emoji }) UserSettingsStore.SetTrayEmoji(emoji);
    }

    private void OnCustomEmojiChanged(object sender, TextChangedEventArgs e)
    {
        // The store keeps only the first emoji of the pasted text; blank text is ignored.
        if (!string.IsNullOrWhiteSpace(CustomEmojiInput.Text)) UserSettingsStore.SetTrayEmoji(CustomEmojiInput.Text);
    }

    private void OnDoneClick(object sender, RoutedEventArgs e) => Close();
}
