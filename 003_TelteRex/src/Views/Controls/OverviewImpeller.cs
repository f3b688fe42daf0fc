/*
 * Shows a lit 3D impeller model that spins at a speed derived from Rpm. The viewport is built
 * once, on the first Loaded. A CompositionTarget.Rendering handler advances the rotation each
 * frame, and it is attached only while the control is loaded, visible and Rpm is finite and above
 * 0.5. Loaded, Unloaded, visibility changes and Rpm changes all route through UpdateSubscription
 * or Unsubscribe, and _subscribed prevents double attachment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TelteRex.Views.Controls;

/// <summary>
/// Live Home-card animation of the impeller 3D model. Construction is lazy;
/// the compositor subscription needs the control loaded, visible and moving.
/// </summary>
public sealed class OverviewImpeller : Decorator
{
    public static readonly DependencyProperty RpmProperty =
        DependencyProperty.Register(
            nameof(Rpm),
            typeof(double),
            typeof(OverviewImpeller),
            new PropertyMetadata(0.0, OnRpmChanged));

    public double Rpm
    {
        get => (double)GetValue(RpmProperty);
        set => SetValue(RpmProperty, value);
    }

    /// <summary>
    /// Rotation handed out by BuildImpellerAssembly; Render changes its Angle to spin the model.
    /// </summary>
    private AxisAngleRotation3D _rotation;
    /// <summary>
    /// Time of the previous frame, so rotation speed does not depend on frame rate.
    /// </summary>
    private DateTime _last;
    private bool _subscribed;

    public OverviewImpeller()
    {
        IsHitTestVisible = false;
        Loaded += (_, _) =>
        {
            Build();
            UpdateSubscription();
        };
        Unloaded += (_, _) => Unsubscribe();
        IsVisibleChanged += (_, _) => UpdateSubscription();
    }

    private static void OnRpmChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
        => ((OverviewImpeller)d).UpdateSubscription();

    private void Build()
    {
        // An existing Child means the scene was already built on an earlier Loaded, so a reload
        // reuses it.
        if (Child != null) return;

        var scene = new Model3DGroup();
        scene.Children.Add(new AmbientLight(Color.FromRgb(70, 75, 82)));
        scene.Children.Add(new DirectionalLight(
            Color.FromRgb(232, 237, 244),
            new Vector3D(-1.2, -1.1, -1.4)));
        scene.Children.Add(new DirectionalLight(
            Color.FromRgb(120, 124, 132),
            new Vector3D(0.9, -0.35, -0.55)));
        scene.Children.Add(CompressorHomePanel.BuildImpellerAssembly(
            out _rotation,
            out _,
            new ScaleTransform3D(0.48, 0.48, 0.48)));
        // The camera looks from (4.6, 3.2, 3.2) straight back at the origin, with a 26° field of
        // view.
        var viewport = new Viewport3D
        {
            ClipToBounds = true,
            Camera = new PerspectiveCamera(
                new Point3D(4.6, 3.2, 3.2),
                new Vector3D(-4.6, -3.2, -3.2),
                new Vector3D(0, 1, 0),
                26)
        };
        viewport.Children.Add(new ModelVisual3D {Content = scene});
        Child = viewport;
    }

    private void UpdateSubscription()
    {
        if (!IsLoaded || !IsVisible || !double.IsFinite(Rpm) || Rpm <= 0.5)
        {
            Unsubscribe();
            return;
        }

        if (_subscribed) return;
        // Reset so the first frame after subscribing does not count the idle time as elapsed.
        _last = DateTime.UtcNow;
        CompositionTarget.Rendering += Render;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        CompositionTarget.Rendering -= Render;
        _subscribed = false;
    }

    private void Render(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // Capped at 0.1 s so a stalled or late frame cannot make the impeller jump.
        var delta = Math.Min(0.1, (now - _last).TotalSeconds);
        _last = now;

        if (_rotation is null) return;

        // Maps Rpm onto a displayed speed from 4 to 78, compressed by the 0.72 power. For example,
        // 25 000 gives about 4 + 74 × 0.61 ≈ 49, and anything at or above 50 000 gives 78.
        var displayed = 4 + 74 * Math.Pow(
            Math.Clamp(Rpm / 50000, 0, 1),
            0.72);
        // Multiplying by 6 (360 / 60) turns the displayed value into degrees per second as if it
        // were revolutions per minute, so 78 gives 468°/s; the modulo keeps Angle within one turn.
        _rotation.Angle = (_rotation.Angle + displayed * 6 * delta) % 360;
    }
}
