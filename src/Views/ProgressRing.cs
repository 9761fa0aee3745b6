/*
 * A 12×12 spinner built entirely in code: a faint full-circle track with a quarter-circle arc
 * drawn over it in a Grid. The arc's one RotateTransform pivots on the centre. Turning IsActive on
 * starts an endless 0→360° turn every 900 ms, and turning it off stops it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Tormetec.App.Views;

/// <summary>
/// Spinner of the Working state: a #40E16A2A track and an #E16A2A arc,
/// turned forever by a `RotateTransform`.
/// </summary>
public sealed class ProgressRing : ContentControl
{
    /// <summary>
    /// Defaults to false, so a new ring stays still until IsActive is set to true.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(ProgressRing),
            new PropertyMetadata(false, OnIsActiveChanged));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    private readonly RotateTransform _rotate;

    public ProgressRing()
    {
        Width = 12;
        Height = 12;

        var track = new System.Windows.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            Stroke = new SolidColorBrush(Color.FromArgb(0x40, 0xE1, 0x6A, 0x2A)),
            StrokeThickness = 1.6,
        };

        var arcGeometry = new PathGeometry();
        // The arc runs from top (6, 0.8) to right (11.2, 6), a quarter circle of radius 5.2 = 6 −
        // 0.8, inset by half the 1.6 stroke so it stays inside the 12-unit box.
        var figure = new PathFigure
        {
            StartPoint = new Point(6, 0.8),
            IsClosed = false,
        };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(11.2, 6),
            Size = new Size(5.2, 5.2),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false,
        });
        arcGeometry.Figures.Add(figure);

        var arc = new System.Windows.Shapes.Path
        {
            Data = arcGeometry,
            Stroke = new SolidColorBrush(Color.FromRgb(0xE1, 0x6A, 0x2A)),
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };

        // The pivot (6, 6) is the centre of the 12×12 box, so the arc circles the track.
        _rotate = new RotateTransform(0, 6, 6);
        arc.RenderTransform = _rotate;

        var grid = new Grid();
        grid.Children.Add(track);
        // Added after the track so it draws on top of it.
        grid.Children.Add(arc);
        Content = grid;
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ring = (ProgressRing)d;
        if ((bool)e.NewValue)
        {
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromMilliseconds(900),
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // This replaces any running Angle animation, and From = 0 restarts each turn at the
            // top.
            ring._rotate.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
        else
        {
            // Null clears the animation, so Angle falls back to its base value 0 and the arc
            // returns to the top.
            ring._rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
