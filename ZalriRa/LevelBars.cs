/*
 * LevelBars: the overlay's microphone meter, five rounded bars whose heights follow the level read
 * through the given function on every rendered frame, the middle bars moving most.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZalriRa;

internal sealed class LevelBars
{
    private static readonly double[] Weights = [0.5, 0.8, 1.0, 0.8, 0.5];
    private readonly Func<float> _level;
    private readonly Rectangle[] _bars;
    private double _shown;

    public FrameworkElement Element { get; }

    public LevelBars(Func<float> level)
    {
        _level = level;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        _bars = Weights.Select(_ =>
        {
            var bar = new Rectangle { Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Center };
            bar.SetResourceReference(Shape.FillProperty, "Accent");
            panel.Children.Add(bar);
            return bar;
        }).ToArray();
        Element = panel;
        panel.Loaded += (_, _) => CompositionTarget.Rendering += OnFrame;
        panel.Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Rises at once, falls smoothly.
        var level = Math.Clamp(_level(), 0f, 1f);
        _shown = level > _shown ? level : _shown * 0.85 + level * 0.15;
        for (int i = 0; i < _bars.Length; i++)
            _bars[i].Height = 3 + 15 * _shown * Weights[i];
    }
}
