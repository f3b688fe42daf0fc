/*
 * Builds the page with its view model and a background refresh timer. It also supplies the
 * validator that the designer calls to collect invalid inputs. ValidateDesignInputs fills
 * _designInputTargets with a key for each invalid control. OnDesignErrorFocusRequested later reads
 * those keys to expand the right sections and focus the exact control. Both methods search the
 * form through DesignDescendants.
 */
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelteRex.Views;

public partial class SystemIntegrationPage : Page
{
    /// <summary>
    /// Each focus request increments this counter. Only the queued callback that matches the latest
    /// value runs, so rapid requests collapse into the last one.
    /// </summary>
    private int _designErrorFocusVersion;
    private Window? _modularProjectOwner;
    private SystemIntegrationViewModel? _modularProjectOwnerViewModel;
    private readonly DispatcherTimer _refreshTimer;
    private Button? _draggedSignalNodeButton;
    private VisualGraphNodeItem? _draggedSignalNode;
    private Point _dragPointerStart;
    private bool _signalNodeWasDragged;
    private Point _signalSelectionStart;
    private bool _isSignalSelectionPending;
    private bool _isSignalMarqueeSelecting;
    private string? _canvasParameterNodeId;
    private bool _signalLayoutPending;

    public SystemIntegrationPage(SystemIntegrationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Background priority lets the refresh yield to input and rendering.
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _refreshTimer.Tick += (_, _) => viewModel.RefreshVisibleWorkspace();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // Maps each diagnostic key produced during validation to the input that
    // produced it.
    private readonly Dictionary<string, FrameworkElement> _designInputTargets = new();

    // Returns one diagnostic per invalid editable input in a visible
    // section, and remembers which control produced each one so that
    // selecting it in the list can move the cursor there.
    private IReadOnlyList<PlantTopologyDiagnostic> ValidateDesignInputs()
    {
        // The map is rebuilt on every validation, so its keys match only the latest result.
        _designInputTargets.Clear();
        var result = new List<PlantTopologyDiagnostic>();
        // Only visible expanders marked with a DesignErrorSection key are checked.
        foreach (var section in DesignDescendants(PlantFormContent)
                     .OfType<Expander>()
                     .Where(section => DesignErrorSection.GetKey(section) is not null
                                       && section.Visibility == Visibility.Visible))
        {
            foreach (var input in DesignDescendants(section)
                         .OfType<TextBox>()
                         .Where(input => input.IsEnabled && !input.IsReadOnly))
            {
                // The footer button may be pressed while a field still owns its
                // in-progress text. Commit it before reporting validity.
                var binding = input.GetBindingExpression(TextBox.TextProperty);
                if (binding?.IsDirty == true)
                {
                    binding.UpdateSource();
                }

                if (!Validation.GetHasError(input))
                {
                    continue;
                }

                // The key is built from the error count. The first invalid input gets
                // DesignInput:0, the next DesignInput:1, and so on.
                var targetKey = $"DesignInput:{result.Count}";
                _designInputTargets[targetKey] = input;
                var name = AutomationProperties.GetName(input);
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Without an automation name, the label is looked up. Inside a Grid it is the
                    // TextBlock in the same row one column to the left. In other panels it is the
                    // last TextBlock sibling.
                    name = (input.Parent as Panel)?
                        .Children.OfType<TextBlock>()
                        .LastOrDefault(label => input.Parent is not Grid
                            || (Grid.GetRow(label) == Grid.GetRow(input)
                                && Grid.GetColumn(label) == Grid.GetColumn(input) - 1))?
                        .Text;
                }

                if (string.IsNullOrWhiteSpace(name))
                {
                    // The section header is the last resort. An empty string is used when there is
                    // no header.
                    name = section.Header?.ToString() ?? "";
                }

                result.Add(new PlantTopologyDiagnostic(
                    PlantTopologyDiagnosticSeverity.Error,
                    targetKey,
                    LocalizationResourceHelper.Format("Setup_InvalidEntry", "{0}: enter a valid value.", name),
                    section.Name));
            }
        }

        return result;
    }

    private void OnDesignErrorFocusRequested(string sectionName)
    {
        // The version is captured now so the queued callback can tell whether a newer request
        // replaced it.
        var version = ++_designErrorFocusVersion;
        Dispatcher.BeginInvoke(() =>
        {
            // Nothing runs when the request is stale, the page is unloaded, or the plant
            // configuration is closed.
            if (!IsLoaded || version != _designErrorFocusVersion
                || DataContext is not SystemIntegrationViewModel viewModel
                || viewModel.VisualDesigner is not { IsPlantConfigurationOpen: true } designer)
            {
                return;
            }

            // A missing or hidden section falls back to DesignBasisSection.
            if (FindName(sectionName) is not Expander section
                || section.Visibility != Visibility.Visible)
            {
                section = DesignBasisSection;
            }

            // The section and every nested expander are opened so their inputs are generated and
            // laid out before the search.
            section.SetCurrentValue(Expander.IsExpandedProperty, true);
            foreach (var parent in DesignDescendants(section).OfType<Expander>())
            {
                parent.SetCurrentValue(Expander.IsExpandedProperty, true);
            }

            PlantConfigurationScrollViewer.UpdateLayout();
            // Prefer the input remembered for the selected diagnostic, then a
            // field matching it, then any field in an error state.
            var selected = designer.SelectedDesignError;
            var invalid = selected is not null
                && _designInputTargets.TryGetValue(selected.Code, out var cachedTarget)
                ? cachedTarget
                : DesignDescendants(section)
                      .OfType<FrameworkElement>()
                      .FirstOrDefault(e => e.IsVisible
                          && selected is not null
                          && DesignErrorField.Matches(e, selected))
                  ?? DesignDescendants(section)
                      .OfType<FrameworkElement>()
                      .FirstOrDefault(Validation.GetHasError);
            if (invalid is not null)
            {
                // The parent Expanders of the found field, up to the section, are opened too.
                for (DependencyObject? node = invalid; node is not null && node != section; node = VisualTreeHelper.GetParent(node))
                {
                    if (node is Expander ancestor)
                    {
                        ancestor.SetCurrentValue(Expander.IsExpandedProperty, true);
                    }
                }

                PlantConfigurationScrollViewer.UpdateLayout();
                invalid.BringIntoView();
                invalid.Focus();
                if (invalid is TextBox textBox)
                {
                    textBox.SelectAll();
                }

                // The field is placed at most 56 units below the top of the viewport, or a third
                // of the viewport if that is less. For example, a 120-high viewport gives 40, so a
                // field at 500 scrolls to 460.
                var point = invalid.TransformToAncestor(PlantFormContent).Transform(new Point(0, 0));
                PlantConfigurationScrollViewer.ScrollToVerticalOffset(Math.Max(0,
                    point.Y - Math.Min(56, PlantConfigurationScrollViewer.ViewportHeight / 3)));
                return;
            }

            // When no field is found, the view scrolls to the top of the section instead.
            var sectionPoint = section.TransformToAncestor(PlantFormContent).Transform(new Point(0, 0));
            PlantConfigurationScrollViewer.ScrollToVerticalOffset(Math.Max(0, sectionPoint.Y));
        }, DispatcherPriority.Loaded);
    }

    private static IEnumerable<DependencyObject> DesignDescendants(DependencyObject parent)
    {
        // Walks both the visual and the logical tree, visiting each object
        // only once.
        var seen = new HashSet<DependencyObject> { parent };
        return Walk(parent);

        IEnumerable<DependencyObject> Walk(DependencyObject node)
        {
            var children = new List<DependencyObject>();
            if (node is Visual)
            {
                for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                {
                    children.Add(VisualTreeHelper.GetChild(node, index));
                }
            }

            children.AddRange(LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>());

            // The parent is added to seen first. seen.Add returns false for an object that was
            // already visited, so a child reachable through both trees is yielded only once and
            // never walked again.
            foreach (var child in children.Where(seen.Add))
            {
                yield return child;
                foreach (var descendant in Walk(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
