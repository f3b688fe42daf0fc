/*
 * Runs the page's lifetime wiring, its scroll routing and the signal-logic canvas. OnLoaded
 * subscribes to view-model and designer requests and starts the refresh timer. OnUnloaded removes
 * those subscriptions, stops the timer and drops any open constant editor, card drag or marquee.
 * Wheel events from nested workspaces go to whichever scroll viewer can still move. On the canvas,
 * pressing a card records drag origins in the page's shared drag fields, moving previews new
 * positions, and release or lost capture commits them. Pressing empty canvas starts a marquee that
 * release turns into a node selection.
 */
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace TelteRex.Views;

public partial class SystemIntegrationPage
{
    /// <summary>
    /// Loaded can fire again after Unloaded, so every subscription here first removes the handler
    /// and then adds it. This keeps a single subscription no matter how often the page is shown.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachModularProjectLifetime();
        // Wire the editor requests before the first visible refresh so a
        // request raised during that refresh is not missed.
        if (DataContext is SystemIntegrationViewModel vmEarly)
        {
            // Removing first makes the add idempotent. Without it a second Loaded would make each
            // editor request scroll twice.
            vmEarly.ProtocolMapEditorRequested -= OnProtocolMapEditorRequested;
            vmEarly.ProtocolMapEditorRequested += OnProtocolMapEditorRequested;
            vmEarly.NativeConnectionEditorRequested -= OnNativeConnectionEditorRequested;
            vmEarly.NativeConnectionEditorRequested += OnNativeConnectionEditorRequested;
        }

        if (DataContext is SystemIntegrationViewModel vm)
        {
            // Make this page's snapshots current before its initial paint.
            vm.RefreshVisibleWorkspace();
            vm.EnsureDesignWorkspace();

            if (vm.VisualDesigner is not null)
            {
                vm.VisualDesigner.NodeFocusRequested -= OnSignalLogicNodeFocusRequested;
                vm.VisualDesigner.NodeFocusRequested += OnSignalLogicNodeFocusRequested;

                // Validation flags one section, not a named field. The page
                // opens the right expanders, finds their current visual
                // children and focuses whichever one is invalid.
                vm.VisualDesigner.DesignErrorFocusRequested -= OnDesignErrorFocusRequested;
                vm.VisualDesigner.DesignErrorFocusRequested += OnDesignErrorFocusRequested;
                // The designer calls back into this page to validate live inputs. OnUnloaded sets
                // this back to null.
                vm.VisualDesigner.DesignInputValidator = ValidateDesignInputs;

                // An error may already be selected before the page loads, for example after
                // switching pages. Focusing it now puts the cursor on that error as soon as the
                // page opens.
                if (vm.VisualDesigner.SelectedDesignError is { } selectedError)
                {
                    OnDesignErrorFocusRequested(selectedError.SectionId);
                }
            }
        }

        // The timer refreshes the visible workspace every 500 ms, as set up in the constructor. It
        // runs only between Loaded and Unloaded.
        _refreshTimer.Start();
    }

    /// <summary>
    /// Undoes what OnLoaded wired up. The owner-window close handlers are not removed here, because
    /// they follow the window's lifetime rather than the page's.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SystemIntegrationViewModel vmHandlers)
        {
            vmHandlers.ProtocolMapEditorRequested -= OnProtocolMapEditorRequested;
            vmHandlers.NativeConnectionEditorRequested -= OnNativeConnectionEditorRequested;
        }

        if (DataContext is SystemIntegrationViewModel vm && vm.VisualDesigner is { } designer)
        {
            designer.NodeFocusRequested -= OnSignalLogicNodeFocusRequested;
            designer.DesignErrorFocusRequested -= OnDesignErrorFocusRequested;
            designer.DesignInputValidator = null;
        }

        _refreshTimer.Stop();
        // Resetting the transient canvas state here means a page that is shown again starts with
        // no half-finished edit, drag or marquee.
        CloseCanvasParameterEditor();
        ClearSignalNodeDrag();
        CancelSignalMarquee();
    }

    /// <summary>
    /// The scroll is queued at Loaded priority, so the newly selected card is laid out before
    /// offsets are computed.
    /// </summary>
    private void OnSignalLogicNodeFocusRequested(VisualGraphNodeItem node)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (DataContext is not SystemIntegrationViewModel
                { VisualDesigner: { } designer })
            {
                return;
            }

            SignalLogicScrollViewer.UpdateLayout();
            var scale = designer.CanvasScale;

            // Cards are positioned in canvas units. Scroll in viewport units,
            // centered on the selected card.
            var x = (node.CanvasLeft + 90) * scale;
            var y = (node.CanvasTop + 38) * scale;
            SignalLogicScrollViewer.ScrollToHorizontalOffset(Math.Max(
                0, x - (SignalLogicScrollViewer.ViewportWidth / 2)));
            SignalLogicScrollViewer.ScrollToVerticalOffset(Math.Max(
                0, y - (SignalLogicScrollViewer.ViewportHeight / 2)));
            SignalLogicScrollViewer.UpdateLayout();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The first UpdateLayout makes the extent include content added just before the call. The
    /// second applies the new offset at once, so callers can read it right away.
    /// </summary>
    public void ScrollPlantConfigurationToEnd()
    {
        PlantConfigurationScrollViewer.UpdateLayout();
        PlantConfigurationScrollViewer.ScrollToEnd();
        PlantConfigurationScrollViewer.UpdateLayout();
    }

    public void ScrollPlantConfigurationToVerticalOffset(double offset)
    {
        PlantConfigurationScrollViewer.UpdateLayout();
        // A negative offset is clamped to 0, so callers can pass raw computed values.
        PlantConfigurationScrollViewer.ScrollToVerticalOffset(Math.Max(0, offset));
        PlantConfigurationScrollViewer.UpdateLayout();
    }

    // Brings the conversion editor of the selected profile to the top of the
    // scrollable surface and keeps the selected profile card in view.
    private void OnProtocolMapEditorRequested() =>
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Layout runs first so that TranslatePoint measures the editor's current position. Its
            // Y relative to ProtocolBulkContent is then used directly as the vertical offset.
            UpdateLayout();
            ProtocolEditorScroll.ScrollToVerticalOffset(
                ProtocolMapEditor.TranslatePoint(new Point(0, 0), ProtocolBulkContent).Y);
            ProtocolProfileCards.ScrollIntoView(ProtocolProfileCards.SelectedItem);
        });

    // Brings the selected device's connection fields into view.
    private void OnNativeConnectionEditorRequested() =>
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The callback is queued, so by the time it runs the page may be unloaded or the
            // equipment browser hidden. In either case there is nothing to scroll.
            if (!IsLoaded || !EquipmentBrowser.IsVisible)
            {
                return;
            }

            UpdateLayout();
            if (EquipmentBrowser.FindName("DeviceConnectionChoice") is FrameworkElement connection
                && EquipmentBrowser.FindName("EquipmentInspectorScroll") is ScrollViewer scroll)
            {
                // TranslatePoint gives the connection's position relative to the viewport, so the
                // current offset is added to it. For example, offset 120 plus a relative Y of 80
                // scrolls to 200, which puts the fields at the top.
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset
                    + connection.TranslatePoint(new Point(0, 0), scroll).Y);
            }
        });

    /// <summary>
    /// Walks upward through ScrollParent, which mixes visual and logical parents, so content
    /// elements and popup contents also count as inside. It returns true when source is parent
    /// itself.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject source, DependencyObject parent)
    {
        for (var node = source; node is not null; node = ScrollParent(node))
        {
            if (ReferenceEquals(node, parent))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only wheel events that start inside the inspector's scroll viewer are rerouted. All others
    /// keep their normal routing.
    /// </summary>
    private void OnProtocolInspectorPreviewMouseWheel(
        object sender, MouseWheelEventArgs e)
    {
        if (sender is CommunicationsSetupWorkspace workspace
            && workspace.FindName("ProtocolInspectorScroll") is ScrollViewer scroll
            && e.OriginalSource is DependencyObject source
            && IsDescendantOf(source, scroll))
        {
            OnWorkspacePreviewMouseWheel(scroll, e);
        }
    }

    private void OnEquipmentInspectorPreviewMouseWheel(
        object sender, MouseWheelEventArgs e)
    {
        if (sender is EquipmentSetupWorkspace workspace
            && workspace.FindName("EquipmentInspectorScroll") is ScrollViewer scroll
            && e.OriginalSource is DependencyObject source
            && IsDescendantOf(source, scroll))
        {
            OnWorkspacePreviewMouseWheel(scroll, e);
        }
    }

    /// <summary>
    /// Takes over the wheel for a whole workspace. The owner is the outermost viewer, and it is
    /// used when no inner viewer qualifies.
    /// </summary>
    private void OnWorkspacePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // An event that is already handled, or a zero delta, has nothing to scroll.
        if (sender is not ScrollViewer owner
            || e.Handled
            || e.Delta == 0)
        {
            return;
        }

        // Walk from the event source up to the owner. An open drop-down keeps
        // the wheel; Shift+wheel scrolls the nearest horizontally scrollable
        // viewer; otherwise the nearest viewer that can still move vertically
        // in the wheel's direction receives the event.
        var target = owner;
        for (var node = e.OriginalSource as DependencyObject;
             node is not null && node != owner;
             node = ScrollParent(node))
        {
            if (node is ComboBox { IsDropDownOpen: true })
            {
                return;
            }

            // With Shift held, a positive delta (wheel up) moves left. For example, offset 200
            // with delta 120 becomes 80.
            if (node is ScrollViewer { ScrollableWidth: > 0 } horizontal
                && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                horizontal.ScrollToHorizontalOffset(
                    horizontal.HorizontalOffset - e.Delta);
                e.Handled = true;
                return;
            }

            // A viewer that is already at its limit in the wheel's direction is skipped, so the
            // wheel passes to an outer viewer. Wheel up needs an offset above 0. Wheel down needs
            // an offset below ScrollableHeight.
            if (node is ScrollViewer child
                && child.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled
                && (e.Delta > 0
                    ? child.VerticalOffset > 0
                    : child.VerticalOffset < child.ScrollableHeight))
            {
                target = child;
                break;
            }
        }

        // The preview event is marked handled and a fresh bubbling MouseWheel is raised on the
        // chosen viewer. That viewer's own wheel handling then does the scrolling, and no other
        // viewer scrolls as well.
        e.Handled = true;
        target.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = Mouse.MouseWheelEvent,
            Source = target
        });
    }

    /// <summary>
    /// Visual and Visual3D objects use the visual parent. A FrameworkContentElement has no visual
    /// parent, so its logical parent is used. Anything else falls back to the logical tree.
    /// </summary>
    private static DependencyObject? ScrollParent(DependencyObject value) => value switch
    {
        Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(value),
        FrameworkContentElement content => content.Parent,
        _ => LogicalTreeHelper.GetParent(value)
    };

    /// <summary>
    /// A selection that is not a SystemPointTreeItem is passed on as null.
    /// </summary>
    private void OnTopologySelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is SystemIntegrationViewModel vm)
        {
            vm.SelectTreeItem(e.NewValue as SystemPointTreeItem);
        }
    }

    /// <summary>
    /// When the designer moves focus to a design error for this view and returns true, the logic
    /// view itself is not selected.
    /// </summary>
    private void LogicViewTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is SystemIntegrationViewModel
            { VisualDesigner: { } designer } viewModel
            && e.NewValue is PlantLogicViewItem view
            && !designer.FocusDesignErrorForLogicView(view.Id))
        {
            designer.SelectLogicView(view);
        }
    }

    /// <summary>
    /// Picks the largest scale at which the whole canvas fits, then scrolls to the top-left.
    /// </summary>
    private void FitSignalCanvas_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SystemIntegrationViewModel
            { VisualDesigner: { } designer } vm)
        {
            return;
        }

        SignalLogicScrollViewer.UpdateLayout();

        // For example, a 818 by 418 viewport leaves 800 by 400. A 1600 by 1600 canvas then gives
        // 0.5 horizontally and 0.25 vertically, and the smaller one, 0.25, is used. Math.Max(1,
        // ...) keeps the sizes and divisors positive while the viewer is unmeasured.
        var horizontal = Math.Max(1, SignalLogicScrollViewer.ViewportWidth - 18);
        var vertical = Math.Max(1, SignalLogicScrollViewer.ViewportHeight - 18);
        var fitHorizontal = horizontal / Math.Max(1, designer.CanvasWidth);
        var fitVertical = vertical / Math.Max(1, designer.CanvasHeight);
        // The result is kept between 0.25 and 2.0.
        designer.CanvasScale = Math.Clamp(Math.Min(fitHorizontal, fitVertical), 0.25, 2.0);
        SignalLogicScrollViewer.ScrollToHome();
    }

    private void SignalNode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Positions are committed on release. Pressing a card only selects it
        // and records a potential drag origin.
        if (sender is not Button button
            || button.DataContext is not VisualGraphNodeItem item
            || DataContext is not SystemIntegrationViewModel
                { VisualDesigner: { } designer })
        {
            return;
        }

        // The card is selected even in a read-only project. Only drag tracking depends on
        // CanEditProject.
        designer.SelectNode(item);
        if (!designer.CanEditProject)
        {
            return;
        }

        _draggedSignalNodeButton = button;
        _draggedSignalNode = item;
        // The pointer is measured in canvas coordinates, which are the same units as CanvasLeft
        // and CanvasTop.
        _dragPointerStart = e.GetPosition(SignalLogicCanvas);
        _draggedSignalNodeStarts.Clear();
        // Every selected card moves with the pressed one. Each card's start point is stored so
        // that later deltas apply to the original positions.
        foreach (var selectedNode in designer.SelectedSignalNodes)
        {
            _draggedSignalNodeStarts[selectedNode] = new Point(
                selectedNode.CanvasLeft,
                selectedNode.CanvasTop);
        }

        // With nothing selected, the pressed card is dragged alone.
        if (_draggedSignalNodeStarts.Count == 0)
        {
            _draggedSignalNodeStarts[item] = new Point(item.CanvasLeft, item.CanvasTop);
        }

        // Stays false until MouseMove passes the system drag threshold. Release uses it to tell a
        // click from a drag.
        _signalNodeWasDragged = false;
    }

    private void SignalNode_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || sender != _draggedSignalNodeButton
            || _draggedSignalNode is null
            || DataContext is not SystemIntegrationViewModel
                { VisualDesigner: { CanEditProject: true } designer })
        {
            return;
        }

        var currentPoint = e.GetPosition(SignalLogicCanvas);
        var deltaX = currentPoint.X - _dragPointerStart.X;
        var deltaY = currentPoint.Y - _dragPointerStart.Y;
        // The threshold applies only until the drag starts. After that, even small movements
        // update the preview.
        if (!_signalNodeWasDragged
            && Math.Abs(deltaX) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(deltaY) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _signalNodeWasDragged = true;
        // The delta is limited so no card moves past the canvas's left or top edge. For example,
        // with starts at X 40 and 100 and a delta of -70, the delta becomes -40 and the cards land
        // at 0 and 60.
        deltaX = Math.Max(
            deltaX,
            -_draggedSignalNodeStarts.Values.Min(position => position.X));
        deltaY = Math.Max(
            deltaY,
            -_draggedSignalNodeStarts.Values.Min(position => position.Y));
        // The preview is computed from the stored starts each time rather than added up, so it
        // cannot drift over many moves.
        var preview = _draggedSignalNodeStarts.ToDictionary(
            item => item.Key,
            item => (item.Value.X + deltaX, item.Value.Y + deltaY));

        // These positions are only previews. CommitNodePositions on release or lost capture makes
        // them permanent.
        designer.PreviewNodePositions(preview);
        e.Handled = true;
    }

    private void SignalNode_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button
            || button.DataContext is not VisualGraphNodeItem node
            || DataContext is not SystemIntegrationViewModel
                { VisualDesigner: { } designer })
        {
            return;
        }

        // Clearing drag state means the button-up that follows the double-click commits nothing.
        ClearSignalNodeDrag();
        // Falls back to opening the node's module when the project is read-only or the node has no
        // editable constant.
        if (!OpenCanvasParameterEditor(node))
        {
            designer.OpenNodeModule(node);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Returns true only when the editor was opened. The node is selected only when the project is
    /// editable.
    /// </summary>
    internal bool OpenCanvasParameterEditor(VisualGraphNodeItem node)
    {
        if (DataContext is not SystemIntegrationViewModel
            { VisualDesigner: { CanEditProject: true } designer } viewModel)
        {
            return false;
        }

        designer.SelectNode(node);
        if (!designer.HasEditableSelectedConstant)
        {
            return false;
        }

        // The node ID is stored so ApplyCanvasParameterEdit can refuse to apply if the selection
        // changed while the editor was open.
        _canvasParameterNodeId = node.Id;
        CanvasParameterTitle.Text = designer.SelectedConstantEditorTitle;
        CanvasParameterValue.Text = designer.SelectedConstantValueText;
        CanvasParameterUnit.Text = designer.SelectedConstantUnitLabel;
        CanvasParameterError.Text = string.Empty;

        // The editor is placed 185 units to the right of the card but no further than 310 units
        // from the canvas's right edge. For example, a card at 500 on a 700-wide canvas gives
        // min(685, 390) = 390.
        Canvas.SetLeft(CanvasParameterEditor,
            Math.Max(0, Math.Min(node.CanvasLeft + 185,
                SignalLogicCanvas.ActualWidth - 310)));
        Canvas.SetTop(CanvasParameterEditor, Math.Max(0, node.CanvasTop));
        CanvasParameterEditor.Visibility = Visibility.Visible;
        CanvasParameterEditor.BringIntoView();
        // Focusing and selecting all the text lets typing replace the current value at once.
        CanvasParameterValue.Focus();
        CanvasParameterValue.SelectAll();
        return true;
    }

    /// <summary>
    /// Returns false and keeps the editor open, with a message, when the selection changed or the
    /// value is rejected. The editor closes only after a successful apply.
    /// </summary>
    internal bool ApplyCanvasParameterEdit()
    {
        if (DataContext is not SystemIntegrationViewModel
            { VisualDesigner: { } designer }
            || designer.SelectedNode?.Id != _canvasParameterNodeId)
        {
            CanvasParameterError.Text = "The selection changed. Close this editor and select the block again.";
            return false;
        }

        // The text is pushed to the designer first, because TryApplySelectedConstant works on
        // SelectedConstantValueText.
        designer.SelectedConstantValueText = CanvasParameterValue.Text;
        if (!designer.TryApplySelectedConstant(out var error))
        {
            CanvasParameterError.Text = error;
            return false;
        }

        CloseCanvasParameterEditor();
        return true;
    }

    internal void CloseCanvasParameterEditor()
    {
        // Clearing the ID makes any later apply fail the selection check until the editor is
        // opened again.
        _canvasParameterNodeId = null;
        CanvasParameterEditor.Visibility = Visibility.Collapsed;
    }

    private void CanvasParameterApply_Click(object sender, RoutedEventArgs e)
    {
        ApplyCanvasParameterEdit();
    }

    private void CanvasParameterCancel_Click(object sender, RoutedEventArgs e)
    {
        CloseCanvasParameterEditor();
    }

    private void CanvasParameterValue_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null check guards against this handler running before CanvasParameterError has been
        // assigned.
        if (CanvasParameterError is not null)
        {
            CanvasParameterError.Text = string.Empty;
        }
    }

    private void CanvasParameterEditor_PreviewKeyDown(
        object sender, KeyEventArgs e)
    {
        // Both keys are marked handled so they do not go on to the canvas or to other key
        // handling.
        if (e.Key == Key.Escape)
        {
            CloseCanvasParameterEditor();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            ApplyCanvasParameterEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only the button that started the drag ends it. A stray release on another card is ignored.
    /// </summary>
    private void SignalNode_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender != _draggedSignalNodeButton || _draggedSignalNode is null)
        {
            return;
        }

        // The keys and the dragged flag are copied before ClearSignalNodeDrag empties them.
        var committedNodes = _draggedSignalNodeStarts.Keys.ToArray();
        var dragged = _signalNodeWasDragged;
        var draggedButton = _draggedSignalNodeButton;
        ClearSignalNodeDrag();
        // Releasing capture raises LostMouseCapture. Because the drag state is already cleared,
        // that handler returns early and nothing is committed twice.
        if (dragged && draggedButton?.IsMouseCaptured == true)
        {
            draggedButton.ReleaseMouseCapture();
        }

        // A press and release without movement is a plain click. The selection was already made on
        // press, so nothing is committed.
        if (!dragged || committedNodes.Length == 0)
        {
            return;
        }

        if (DataContext is SystemIntegrationViewModel
            { VisualDesigner: { } designer })
        {
            designer.CommitNodePositions(committedNodes);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Commits the last previewed positions when capture is taken away in mid-drag, so the cards do
    /// not stay in an uncommitted preview state.
    /// </summary>
    private void SignalNode_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sender != _draggedSignalNodeButton || _draggedSignalNode is null)
        {
            return;
        }

        var committedNodes = _draggedSignalNodeStarts.Keys.ToArray();
        var dragged = _signalNodeWasDragged;
        ClearSignalNodeDrag();
        if (!dragged || committedNodes.Length == 0)
        {
            return;
        }

        if (DataContext is SystemIntegrationViewModel
            { VisualDesigner: { } designer })
        {
            designer.CommitNodePositions(committedNodes);
        }
    }

    /// <summary>
    /// Leaves the page with no card drag in progress. Both release and lost capture check for that
    /// state.
    /// </summary>
    private void ClearSignalNodeDrag()
    {
        _draggedSignalNodeButton = null;
        _draggedSignalNode = null;
        _draggedSignalNodeStarts.Clear();
        _signalNodeWasDragged = false;
    }

    private void SignalLogicCanvas_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // A click inside a constant's in-place editor must not capture the
        // canvas or clear the selection the editor is measured against.
        if (e.OriginalSource is DependencyObject originalSource
            && CanvasParameterEditor.IsAncestorOf(originalSource))
        {
            return;
        }

        // Only a left press in an editable project starts a marquee.
        if (e.ChangedButton != MouseButton.Left
            || DataContext is not SystemIntegrationViewModel
                { VisualDesigner.CanEditProject: true })
        {
            return;
        }

        var original = e.OriginalSource as DependencyObject;
        // A press on a card's container is left to the card's own handlers.
        if (original is not null
            && ItemsControl.ContainerFromElement(
                SignalNodesItemsControl,
                original) is not null)
        {
            return;
        }

        // The canvas captures the mouse so moves and the release still arrive when the pointer
        // leaves it. The marquee stays pending until the pointer moves past the drag threshold.
        _signalSelectionStart = GetClampedSignalCanvasPoint(e);
        _isSignalSelectionPending = true;
        _isSignalMarqueeSelecting = false;
        SignalSelectionRectangle.Visibility = Visibility.Collapsed;
        SignalLogicCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void SignalLogicCanvas_PreviewMouseMove(
        object sender,
        MouseEventArgs e)
    {
        if (!_isSignalSelectionPending)
        {
            return;
        }

        // The button was released without this canvas seeing the release, so the pending marquee
        // is dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            CancelSignalMarquee();
            return;
        }

        var current = GetClampedSignalCanvasPoint(e);
        if (!_isSignalMarqueeSelecting
            && Math.Abs(current.X - _signalSelectionStart.X)
                < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(current.Y - _signalSelectionStart.Y)
                < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _isSignalMarqueeSelecting = true;
        // A Rect built from two points normalizes the direction, so dragging up or to the left
        // works too.
        UpdateSignalSelectionRectangle(new Rect(_signalSelectionStart, current));
        e.Handled = true;
    }

    private void SignalLogicCanvas_PreviewMouseLeftButtonUp(
        object sender,
        MouseButtonEventArgs e)
    {
        if (!_isSignalSelectionPending)
        {
            return;
        }

        if (DataContext is SystemIntegrationViewModel
            { VisualDesigner: { } designer })
        {
            if (_isSignalMarqueeSelecting)
            {
                var selectionBounds = new Rect(
                    _signalSelectionStart,
                    GetClampedSignalCanvasPoint(e));
                // A card is selected when its bounds touch the marquee at all. It does not have to
                // lie fully inside.
                var intersectingNodes = designer.SignalNodes
                    .Where(node => selectionBounds.IntersectsWith(
                        GetSignalNodeBounds(node)))
                    .ToArray();
                designer.SelectNodes(intersectingNodes);
            }
            // A plain canvas click clears card selection.
            else
            {
                designer.ClearNodeSelection();
            }
        }

        // The pending flag is cleared before capture is released, so the LostMouseCapture that
        // follows does nothing.
        CancelSignalMarquee();
        e.Handled = true;
    }

    private void SignalLogicCanvas_LostMouseCapture(
        object sender,
        MouseEventArgs e)
    {
        // Handles capture lost to another element in mid-marquee, so the rectangle does not stay
        // on screen.
        if (_isSignalSelectionPending)
        {
            CancelSignalMarquee();
        }
    }

    /// <summary>
    /// For example, on a 1000-wide canvas an X of -20 becomes 0 and an X of 1200 becomes 1000.
    /// Math.Max(0, ...) keeps the range valid while the canvas is unmeasured.
    /// </summary>
    private Point GetClampedSignalCanvasPoint(MouseEventArgs e)
    {
        var point = e.GetPosition(SignalLogicCanvas);
        return new Point(
            Math.Clamp(point.X, 0, Math.Max(0, SignalLogicCanvas.ActualWidth)),
            Math.Clamp(point.Y, 0, Math.Max(0, SignalLogicCanvas.ActualHeight)));
    }

    /// <summary>
    /// The measured container size is used when there is one. Otherwise 180 by 76 stands in, for
    /// example while the container has not been generated or measured.
    /// </summary>
    private Rect GetSignalNodeBounds(VisualGraphNodeItem node)
    {
        var container = SignalNodesItemsControl
            .ItemContainerGenerator
            .ContainerFromItem(node) as FrameworkElement;
        var width = container?.ActualWidth > 0 ? container.ActualWidth : 180;
        var height = container?.ActualHeight > 0 ? container.ActualHeight : 76;
        return new Rect(node.CanvasLeft, node.CanvasTop, width, height);
    }

    private void UpdateSignalSelectionRectangle(Rect bounds)
    {
        Canvas.SetLeft(SignalSelectionRectangle, bounds.Left);
        Canvas.SetTop(SignalSelectionRectangle, bounds.Top);
        SignalSelectionRectangle.Width = bounds.Width;
        SignalSelectionRectangle.Height = bounds.Height;
        SignalSelectionRectangle.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears both marquee flags, hides the rectangle and releases the capture taken on press.
    /// </summary>
    private void CancelSignalMarquee()
    {
        _isSignalSelectionPending = false;
        _isSignalMarqueeSelecting = false;
        SignalSelectionRectangle.Visibility = Visibility.Collapsed;
        if (SignalLogicCanvas.IsMouseCaptured)
        {
            SignalLogicCanvas.ReleaseMouseCapture();
        }
    }
}
