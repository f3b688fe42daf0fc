/*
 * Draws a rotating 3D compressor impeller whose spin speed follows the bound view model's RPM, and
 * opens the shell's context overview for this compressor. On load the scene is built once, the
 * camera is fitted to the panel size and a per-frame rendering handler is attached; unloading only
 * detaches that handler, so the built scene and the accumulated spin angle survive a reload. Each
 * frame maps the live RPM onto a compressed visual speed band, eases toward it and advances the
 * spin rotation. Resizing only moves the camera and changes its field of view; the geometry scale
 * and yaw are reset to the same fixed values every time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class CompressorHomePanel : UserControl
{
    /// <summary>
    /// The yaw is applied in degrees about the viewport Y axis. The spin constants bound the
    /// on-screen speed to between 4 and 78 revolutions per minute, whatever the real RPM is.
    /// </summary>
    private const double DefaultViewYawAngle = -65;
    private const double VisualSpinExponent = 0.72;
    private const double MinimumVisualSpinRpm = 4;
    private const double MaximumVisualSpinRpm = 78;
    private const double ZeroRpmStopThreshold = 0.5;
    /// <summary>
    /// One shared instance is handed into the assembly transform, so resizing can change it later
    /// without rebuilding any geometry.
    /// </summary>
    private readonly ScaleTransform3D _scaleTransform = new(1, 1, 1);
    private readonly Model3DGroup _scene = new();
    /// <summary>
    /// These stay null until EnsureScene runs; the rendering handler treats a null spin rotation as
    /// "nothing to animate yet".
    /// </summary>
    private AxisAngleRotation3D? _rpmRotation;
    private AxisAngleRotation3D? _viewYawRotation;
    /// <summary>
    /// The accumulated spin in degrees is never wrapped here; it is reduced modulo 360 only when
    /// written to the rotation.
    /// </summary>
    private double _currentAngle;
    private DateTime _lastFrameUtc = DateTime.UtcNow;
    /// <summary>
    /// This is the eased speed actually drawn, kept separate from the target speed computed each
    /// frame.
    /// </summary>
    private double _visualRpm;
    private bool _isSceneBuilt;
    private bool _isRenderingSubscribed;

    public CompressorHomePanel()
    {
        InitializeComponent();
        Loaded += CompressorHomePanel_Loaded;
        Unloaded += CompressorHomePanel_Unloaded;
    }

    private void InspectContext_Click(object sender, RoutedEventArgs e)
    {
        // Both the panel's view model and the window's shell view model must be present, or the
        // click does nothing.
        if (DataContext is not HomeCompressorPanelViewModel vm)
        {
            return;
        }

        if (Window.GetWindow(this)?.DataContext is MainWindowViewModel shell)
        {
            // The overview is keyed by the string "compressor-" plus the compressor number, for
            // example "compressor-3", and the topology flag is taken from the shell's own context
            // state.
            shell.SystemContext.SelectForOverview($"compressor-{vm.Compressor.CompressorNumber}", shell.SystemContext.HasActiveTopology);
            shell.SystemContext.IsOpen = true;
        }
    }

    private void CompressorHomePanel_Loaded(object sender, RoutedEventArgs e)
    {
        EnsureScene();
        UpdateViewportForSize();
        // Resetting the frame clock keeps the time spent unloaded from counting as the first
        // frame's elapsed time.
        _lastFrameUtc = DateTime.UtcNow;
        // Loaded can fire more than once, and the subscription guard keeps the rendering handler
        // from being attached twice.
        SubscribeRendering();
    }

    private void CompressorHomePanel_Unloaded(object sender, RoutedEventArgs e)
    {
        UnsubscribeRendering();
    }

    private void EnsureScene()
    {
        // The scene is built only once per control instance, so later Loaded events reuse the same
        // models and rotation handles.
        if (_isSceneBuilt)
        {
            return;
        }

        _scene.Children.Clear();
        _scene.Children.Add(new AmbientLight(Color.FromRgb(52, 57, 64)));
        _scene.Children.Add(new DirectionalLight(Color.FromRgb(232, 237, 244), new Vector3D(-1.2, -1.1, -1.4)));
        _scene.Children.Add(new DirectionalLight(Color.FromRgb(120, 124, 132), new Vector3D(0.9, -0.35, -0.55)));
        _scene.Children.Add(new PointLight(Color.FromRgb(88, 96, 108), new Point3D(3.6, 3.6, 5.4)));

        // The out parameters return the live rotation objects so that rendering can change the
        // spin angle and resizing can reset the yaw.
        _scene.Children.Add(BuildImpellerAssembly(
            out var rpmRotation,
            out var viewYawRotation,
            _scaleTransform));

        _rpmRotation = rpmRotation;
        _viewYawRotation = viewYawRotation;

        SceneVisual.Content = _scene;
        _isSceneBuilt = true;
    }

    internal static Model3D BuildImpellerAssembly(
        out AxisAngleRotation3D rpmRotation,
        out AxisAngleRotation3D viewYawRotation,
        ScaleTransform3D scaleTransform)
    {
        // Keep the proven scale: compressor Z becomes viewport Y after the fixed high pitch.
        var casingMesh = new MeshGeometry3D();
        var impellerMesh = new MeshGeometry3D();

        // The casing is three stacked solids of revolution. An inner radius of 0 turns a ring into
        // a solid disk.
        AddLatheObject(casingMesh, innerRadius: 0, outerRadius: 2.20, zMin: -0.14, zMax: 0.00, segments: 56);
        AddLatheObject(casingMesh, innerRadius: 0.42, outerRadius: 0.82, zMin: 0.00, zMax: 0.64, segments: 44);
        AddLatheObject(casingMesh, innerRadius: 0, outerRadius: 0.42, zMin: 0.00, zMax: 0.46, segments: 40);

        // Low-profile slightly twisted backswept blades. Base points outward from the
        // rotation axis; only a very small backward/twist term makes the spin readable.
        for (var i = 0; i < 15; i++)
        {
            // Fifteen blades are spaced evenly at 24 degrees apart, starting at 0.
            var startAngle = i * 360.0 / 15;
            AddThickBlade(impellerMesh, startAngle);
        }

        var casingMaterial = CreateMetalMaterial(
            Color.FromRgb(156, 160, 166),
            Color.FromRgb(242, 244, 249),
            72,
            Color.FromArgb(28, 78, 84, 92));
        var impellerMaterial = CreateMetalMaterial(
            Color.FromRgb(118, 122, 128),
            Color.FromRgb(255, 255, 255),
            112,
            Color.FromArgb(16, 92, 96, 104));

        // Single clock-like marker on the spinning hub, proving RPM is applied.
        var markerMesh = new MeshGeometry3D();
        AddMarkerBox(markerMesh, radius: 1.72, angleDegrees: 18, zCenter: 0.58, radialLength: 0.34, tangentialLength: 0.18, thickness: 0.12);
        var markerMaterial = CreateMetalMaterial(
            Color.FromRgb(114, 214, 255),
            Color.FromRgb(255, 255, 255),
            140,
            Color.FromArgb(88, 36, 160, 214));

        // BackMaterial makes faces render from both sides, so the winding order of the generated
        // triangles does not hide any surface.
        var casingModel = new GeometryModel3D(casingMesh, casingMaterial) { BackMaterial = casingMaterial };
        var impellerModel = new GeometryModel3D(impellerMesh, impellerMaterial) { BackMaterial = impellerMaterial };
        var markerModel = new GeometryModel3D(markerMesh, markerMaterial) { BackMaterial = markerMaterial };

        // The transform order matters. The spin about the model Z axis comes first, so it stays
        // about the compressor axis after the fixed pitch, the yaw, the scale and the small
        // downward shift are applied.
        rpmRotation = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
        viewYawRotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), DefaultViewYawAngle);
        var transform = new Transform3DGroup();
        transform.Children.Add(new RotateTransform3D(rpmRotation));
        transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90)));
        transform.Children.Add(new RotateTransform3D(viewYawRotation));
        transform.Children.Add(scaleTransform);
        transform.Children.Add(new TranslateTransform3D(0, -0.12, 0));
        // All three models share one transform, so the spin, yaw and scale move them together and
        // the marker stays fixed to the blades.
        casingModel.Transform = transform;
        impellerModel.Transform = transform;
        markerModel.Transform = transform;

        var group = new Model3DGroup();
        group.Children.Add(casingModel);
        group.Children.Add(impellerModel);
        group.Children.Add(markerModel);
        return group;
    }

    private static Material CreateMetalMaterial(
        Color diffuse,
        Color specular,
        double specularPower,
        Color emissive)
    {
        // Each call creates its own brushes and material group and freezes them when possible;
        // frozen objects cannot be modified afterwards.
        var diffuseBrush = new SolidColorBrush(diffuse);
        var specularBrush = new SolidColorBrush(specular);
        var emissiveBrush = new SolidColorBrush(emissive);
        if (diffuseBrush.CanFreeze)
        {
            diffuseBrush.Freeze();
        }

        if (specularBrush.CanFreeze)
        {
            specularBrush.Freeze();
        }

        if (emissiveBrush.CanFreeze)
        {
            emissiveBrush.Freeze();
        }

        // The diffuse, specular and emissive layers are added to the group in that order.
        var material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(diffuseBrush));
        material.Children.Add(new SpecularMaterial(specularBrush, specularPower));
        material.Children.Add(new EmissiveMaterial(emissiveBrush));
        if (material.CanFreeze)
        {
            material.Freeze();
        }

        return material;
    }

    private void CompositionTarget_Rendering(object? sender, EventArgs e)
    {
        if (_rpmRotation is null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Elapsed time is capped at 0.1 s, so a stalled frame advances the spin by at most one
        // tenth of a second's worth.
        var deltaSeconds = Math.Min(0.1, (now - _lastFrameUtc).TotalSeconds);
        _lastFrameUtc = now;

        // When there is no usable RPM, the eased speed drops to zero at once rather than easing
        // down.
        if (!TryGetVisualRpm(out var visualRpm))
        {
            _visualRpm = 0;
            return;
        }

        // Smooth only the cosmetic rendering. The live/context DataItem values remain direct.
        _visualRpm += (visualRpm - _visualRpm) * 0.18;
        if (_visualRpm <= 0.05)
        {
            _visualRpm = 0;
            return;
        }

        // This converts rev/min to degrees over the elapsed time. For example, 60 visual RPM over
        // a 0.016 s frame adds 360 × 0.016 = 5.76 degrees.
        _currentAngle += _visualRpm / 60.0 * 360.0 * deltaSeconds;
        _rpmRotation.Angle = _currentAngle % 360.0;
    }

    private void SubscribeRendering()
    {
        if (_isRenderingSubscribed)
        {
            return;
        }

        CompositionTarget.Rendering += CompositionTarget_Rendering;
        _isRenderingSubscribed = true;
    }

    private void UnsubscribeRendering()
    {
        if (!_isRenderingSubscribed)
        {
            return;
        }

        CompositionTarget.Rendering -= CompositionTarget_Rendering;
        _isRenderingSubscribed = false;
    }

    private bool TryGetVisualRpm(out double visualRpm)
    {
        visualRpm = 0;
        if (DataContext is not HomeCompressorPanelViewModel vm)
        {
            return false;
        }

        // Negative RPM is treated as 0.
        var rpm = Math.Max(0, vm.RpmValue);
        // Below 0.05 the renderer already freezes. A small hysteresis prevents an
        // intermediate booting/1–2 message from restoring perpetual motion.
        if (rpm <= ZeroRpmStopThreshold)
        {
            return false;
        }

        // The reference never drops below 1000, so with the floor in effect any RPM of 10 or less
        // gives a normalized value of at most 0.01 and stops the spin.
        var maxRpmReference = Math.Max(vm.MaxRpmReference, 1000.0);
        var normalized = Math.Clamp(rpm / maxRpmReference, 0.0, 1.0);
        if (normalized <= 0.01)
        {
            return false;
        }

        // Expand the narrow real-instrument speed band so very low RPM is visibly
        // distinguishable from zero and from other low-speed machines.
        var curved = Math.Pow(normalized, VisualSpinExponent);
        // Example: an RPM of 1500 against a reference of 3000 normalizes to 0.5. Then 0.5^0.72 ≈
        // 0.607, and 4 + 0.607 × 74 ≈ 48.9 visual RPM. Full scale gives 78.
        visualRpm = MinimumVisualSpinRpm + curved * (MaximumVisualSpinRpm - MinimumVisualSpinRpm);
        return true;
    }

    private void TrendLive_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is HomeCompressorPanelViewModel vm)
        {
            vm.ReturnTrendLive();
        }
    }

    private void PanelRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateViewportForSize();
    }

    private void UpdateViewportForSize()
    {
        // Home-informative rule: width/height only affect camera ergonomics.
        // Size never changes scene geometry, visibility, or dynamic behavior.
        var availableWidth = Math.Max(280, ActualWidth - 64);
        var availableHeight = Math.Max(220, ActualHeight - 140);
        var fitMetric = Math.Min(availableWidth, availableHeight);

        // Preserve the proven geometry scale and compensate through camera FOV/distance.
        _scaleTransform.ScaleX = 0.48;
        _scaleTransform.ScaleY = 0.48;
        _scaleTransform.ScaleZ = 0.48;
        // The yaw is reset on every resize, overriding any other value previously written to the
        // rotation.
        if (_viewYawRotation is not null)
        {
            _viewYawRotation.Angle = DefaultViewYawAngle;
        }

        if (PanelCamera is not null)
        {
            // Move slightly inward in wide layouts.
            var sizeRelief = Math.Clamp(fitMetric / 420.0, 0.0, 1.0);
            // Example: a 600×400 panel gives 536 and 260, so fitMetric is 260 and sizeRelief is
            // about 0.619. That yields a distance of about 5.83, a lift of about 3.08 and a field
            // of view of about 23.5 degrees.
            var distance = 6.2 - sizeRelief * 0.6;
            const double horizontalAngle = 0.6108652381980153; // 35 degrees
            var verticalLift = 3.2 - sizeRelief * 0.20;
            // The horizontal reach is the distance scaled by the cosine of a fixed angle in
            // radians, while the height comes separately from verticalLift.
            var horizontalDistance = distance * Math.Cos(0.4363323129985824);
            var x = horizontalDistance * Math.Cos(horizontalAngle);
            var z = horizontalDistance * Math.Sin(horizontalAngle);
            var y = verticalLift;
            PanelCamera.Position = new Point3D(x, y, z);
            // Pointing along the negated position aims the camera at the origin from any size.
            PanelCamera.LookDirection = new Vector3D(-x, -y, -z);
            PanelCamera.FieldOfView = 22 + (1 - sizeRelief) * 4;
        }
    }

    private static void AddThickBlade(MeshGeometry3D mesh, double startAngle)
    {
        const int radialSteps = 20;
        const int depthSteps = 15;
        // These arrays record each grid vertex's index in mesh.Positions, so the face and edge
        // quads can be stitched afterwards.
        var front = new int[radialSteps + 1, depthSteps + 1];
        var back = new int[radialSteps + 1, depthSteps + 1];
        for (var r = 0; r <= radialSteps; r++)
        {
            var radialT = r / (double)radialSteps;
            // The blade runs from radius 0.48 at the hub to 2.18 at the tip.
            var radius = 0.48 + radialT * 1.70;
            for (var d = 0; d <= depthSteps; d++)
            {
                var depthT = d / (double)depthSteps;
                // This Z lift is zero along the first depth row and at the tip, and it is largest
                // at the hub on the last depth row.
                var twist = VisualSpinExponent * (1 - Math.Pow(radialT, 1.45)) * depthT;
                // The sweep adds 44 degrees from hub to tip plus 18 degrees that fade out across
                // the depth. For example, the hub at depth 0 sits at start+18 and the tip at the
                // last depth row sits at start+44.
                var localAngle = 44 * radialT + 18 * (1 - depthT);
                var angle = (startAngle + localAngle) * Math.PI / 180.0;
                var x = radius * Math.Cos(angle);
                var y = radius * Math.Sin(angle);
                // Gradually tapering industrial blade: ~0.12 thick at hub, ~0.054 at tip.
                var thickness = 0.12 - 0.066 * radialT;
                // The thickness is offset along the in-plane tangent, perpendicular to the radius,
                // placing the front and back surfaces half a thickness on either side.
                var normal = new Vector3D(-Math.Sin(angle), Math.Cos(angle), 0);
                normal.Normalize();
                var offset = (thickness * 0.5) * normal;
                front[r, d] = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(x + offset.X, y + offset.Y, twist + offset.Z));
                back[r, d] = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(x - offset.X, y - offset.Y, twist - offset.Z));
            }
        }

        for (var r = 0; r < radialSteps; r++)
        {
            for (var d = 0; d < depthSteps; d++)
            {
                AddQuad(mesh, front[r, d], front[r + 1, d], front[r, d + 1], front[r + 1, d + 1]);
                // The back surface uses the reversed corner order, so its triangles wind opposite
                // to the front's.
                AddQuad(mesh, back[r, d + 1], back[r + 1, d + 1], back[r, d], back[r + 1, d]);
            }
        }

        for (var r = 0; r < radialSteps; r++)
        {
            // These strips close the blade along its first and last depth rows.
            AddQuad(mesh, front[r, 0], front[r + 1, 0], back[r, 0], back[r + 1, 0]);
            AddQuad(mesh, back[r, depthSteps], back[r + 1, depthSteps], front[r, depthSteps], front[r + 1, depthSteps]);
        }

        for (var d = 0; d < depthSteps; d++)
        {
            // These strips close the hub end and the tip end, making the blade a closed solid.
            AddQuad(mesh, back[0, d], back[0, d + 1], front[0, d], front[0, d + 1]);
            AddQuad(mesh, front[radialSteps, d], front[radialSteps, d + 1], back[radialSteps, d], back[radialSteps, d + 1]);
        }
    }

    private static void AddLatheObject(
        MeshGeometry3D mesh,
        double innerRadius,
        double outerRadius,
        double zMin,
        double zMax,
        int segments)
    {
        var start = mesh.Positions.Count;
        // Each of the segments+1 columns adds 4 vertices: inner-bottom, inner-top, outer-bottom
        // and outer-top. The last column repeats angle 2π, so the seam closes without wrapping
        // indices.
        for (var i = 0; i <= segments; i++)
        {
            var angle = i * Math.PI * 2.0 / segments;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            mesh.Positions.Add(new Point3D(innerRadius * cos, innerRadius * sin, zMin));
            mesh.Positions.Add(new Point3D(innerRadius * cos, innerRadius * sin, zMax));
            mesh.Positions.Add(new Point3D(outerRadius * cos, outerRadius * sin, zMin));
            mesh.Positions.Add(new Point3D(outerRadius * cos, outerRadius * sin, zMax));
            if (i < segments)
            {
                // The next column's matching vertices are 4 indices further on. The four quads are
                // the inner wall, the outer wall, the top annulus and the bottom annulus.
                var p = start + i * 4;
                AddQuad(mesh, p + 0, p + 4, p + 1, p + 5);
                AddQuad(mesh, p + 2, p + 6, p + 3, p + 7);
                AddQuad(mesh, p + 1, p + 5, p + 3, p + 7);
                AddQuad(mesh, p + 0, p + 4, p + 2, p + 6);
            }
        }
    }

    private static void AddMarkerBox(
        MeshGeometry3D mesh,
        double radius,
        double angleDegrees,
        double zCenter,
        double radialLength,
        double tangentialLength,
        double thickness)
    {
        // The box axes are radial, tangential and model Z, centered at the given radius and angle.
        var angle = angleDegrees * Math.PI / 180.0;
        var radial = new Vector3D(Math.Cos(angle), Math.Sin(angle), 0);
        var tangent = new Vector3D(-Math.Sin(angle), Math.Cos(angle), 0);
        var normal = new Vector3D(0, 0, 1);
        var center = new Point3D(radius * radial.X, radius * radial.Y, zCenter);
        var halfRadial = radial * (radialLength * 0.5);
        var halfTangent = tangent * (tangentialLength * 0.5);
        var halfNormal = normal * (thickness * 0.5);

        // In each corner name the digits mark the minus or plus side of the radial, tangential and
        // normal half-extents, in that order.
        var p000 = center - halfRadial - halfTangent - halfNormal;
        var p100 = center + halfRadial - halfTangent - halfNormal;
        var p010 = center - halfRadial + halfTangent - halfNormal;
        var p110 = center + halfRadial + halfTangent - halfNormal;
        var p001 = center - halfRadial - halfTangent + halfNormal;
        var p101 = center + halfRadial - halfTangent + halfNormal;
        var p011 = center - halfRadial + halfTangent + halfNormal;
        var p111 = center + halfRadial + halfTangent + halfNormal;
        var start = mesh.Positions.Count;
        mesh.Positions.Add(p000);
        mesh.Positions.Add(p100);
        mesh.Positions.Add(p010);
        mesh.Positions.Add(p110);
        mesh.Positions.Add(p001);
        mesh.Positions.Add(p101);
        mesh.Positions.Add(p011);
        mesh.Positions.Add(p111);
        // These are the six faces, taken in pairs: normal minus and plus, tangent minus and plus,
        // then radial minus and plus.
        AddQuad(mesh, start + 0, start + 1, start + 2, start + 3);
        AddQuad(mesh, start + 4, start + 5, start + 6, start + 7);
        AddQuad(mesh, start + 0, start + 1, start + 4, start + 5);
        AddQuad(mesh, start + 2, start + 3, start + 6, start + 7);
        AddQuad(mesh, start + 0, start + 2, start + 4, start + 6);
        AddQuad(mesh, start + 1, start + 3, start + 5, start + 7);
    }

    private static void AddQuad(MeshGeometry3D mesh, int p1, int p2, int p3, int p4)
    {
        // The quad is split into the triangles (p1,p2,p3) and (p2,p4,p3) along the p2–p3 diagonal.
        // Callers pass the corners as grid neighbors, with p1–p2 as one edge and p3–p4 as the
        // opposite edge.
        mesh.TriangleIndices.Add(p1);
        mesh.TriangleIndices.Add(p2);
        mesh.TriangleIndices.Add(p3);
        mesh.TriangleIndices.Add(p2);
        mesh.TriangleIndices.Add(p4);
        mesh.TriangleIndices.Add(p3);
    }
}
