using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace NorvaDex.App.Views;

/// <summary>
/// Logo mark: shield outline + check path drawn as native .NET MAUI Path elements,
/// scaled together from the Size property (56 is the natural size).
/// </summary>
public partial class LogoMark : ContentView
{
    /// <summary>
    /// The change callback reapplies the scale, so setting Size after construction resizes both
    /// paths together.
    /// </summary>
    public static readonly BindableProperty SizeProperty =
        BindableProperty.Create(nameof(Size), typeof(double), typeof(LogoMark), 56d,
            propertyChanged: (b, _, _) => ((LogoMark)b).ApplyScale());

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public LogoMark()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the default Size of 56 yields a scale of 1.
        ApplyScale();
    }

    private void ApplyScale()
    {
        // Scale is relative to the natural size of 56, so Size 28 gives 0.5 and Size 112 gives
        // 2.0. Size 0 collapses both paths to nothing.
        double s = Size / 56.0;
        ShieldPath.Scale = s;
        CheckPath.Scale = s;
    }
}
