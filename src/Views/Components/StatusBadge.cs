/*
 * Draws a rounded status pill whose whole look is driven by SetState. The constructor builds a
 * dot, a spinner and a text label inside a two-column grid, then calls SetState(Pending), so a new
 * badge never appears unstyled. Each SetState call replaces the label text, the border's
 * background and border brushes and the label color. It also sets the dot fill in every state
 * except Working, and shows either the dot or the spinner. State reports the last value passed in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Tormetec.App.Services;

namespace Tormetec.App.Views.Components
{
    /// <summary>
    /// Colored pill that flags a check's status: Pending (grey dot), Active
    /// (green dot), Working (spinner), Failed (red dot), with status-coded
    /// background, border and dot color.
    /// </summary>
    public sealed class StatusBadge : Border
    {
        private readonly TextBlock _label;
        private readonly Ellipse _dot;
        /// <summary>
        /// The project's own spinner (Views/ProgressRing.cs); WPF has no built-in ProgressRing.
        /// </summary>
        private readonly ProgressRing _ring;
        /// <summary>
        /// Backs State. It is written first in SetState, so it holds the requested value before any
        /// of the visuals are updated.
        /// </summary>
        private BadgeState _state;

        /// <summary>
        /// Child and SetState come last because SetState writes to _label, _dot and _ring, so all
        /// three must already exist.
        /// </summary>
        public StatusBadge()
        {
            CornerRadius = new CornerRadius(10);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(10, 4, 12, 4);
            VerticalAlignment = VerticalAlignment.Center;

            _dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };

            _ring = new ProgressRing
            {
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };

            _label = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };

            // The dot and the spinner share column 0, and no state shows both. A collapsed element
            // takes no space, so the auto column sizes to the visible one (8 or 12 wide). The
            // label, with its 8-unit left margin, sits after it.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_dot, 0);
            Grid.SetColumn(_ring, 0);
            Grid.SetColumn(_label, 1);
            row.Children.Add(_dot);
            row.Children.Add(_ring);
            row.Children.Add(_label);

            Child = row;
            SetState(BadgeState.Pending);
        }

        /// <summary>
        /// New brushes are created on every call. A BadgeState member added later needs its own
        /// case here: the switch has no default, so that state would keep the previous look.
        /// </summary>
        public void SetState(BadgeState state)
        {
            _state = state;
            switch (state)
            {
                case BadgeState.Pending:
                    _label.Text = "Pendente";
                    Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF1));
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
                    _label.Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x5C, 0x5C));
                    _dot.Fill = new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0));
                    _dot.Visibility = Visibility.Visible;
                    _ring.Visibility = Visibility.Collapsed;
                    _ring.IsActive = false;
                    break;

                // The dot fill is left unchanged because the dot is collapsed. This is the only
                // state that shows the spinner and sets IsActive to true.
                case BadgeState.Working:
                    _label.Text = "Aplicando…";
                    Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xF2, 0xE9));
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xF6, 0xD9, 0xC0));
                    _label.Foreground = new SolidColorBrush(Color.FromRgb(0xA9, 0x4A, 0x18));
                    _dot.Visibility = Visibility.Collapsed;
                    _ring.Visibility = Visibility.Visible;
                    _ring.IsActive = true;
                    break;

                case BadgeState.Active:
                    _label.Text = "Ativo";
                    Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xF4, 0xE6));
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xC0, 0xE2, 0xC0));
                    _label.Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10));
                    _dot.Fill = new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10));
                    _dot.Visibility = Visibility.Visible;
                    _ring.Visibility = Visibility.Collapsed;
                    _ring.IsActive = false;
                    break;

                case BadgeState.Failed:
                    _label.Text = "Falhou";
                    Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xE7, 0xE9));
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xF2, 0xc2, 0xC8));
                    _label.Foreground = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
                    _dot.Fill = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
                    _dot.Visibility = Visibility.Visible;
                    _ring.Visibility = Visibility.Collapsed;
                    _ring.IsActive = false;
                    break;
            }
        }

        /// <summary>
        /// Pending right after construction, then whatever SetState last received.
        /// </summary>
        public BadgeState State => _state;
    }
}
