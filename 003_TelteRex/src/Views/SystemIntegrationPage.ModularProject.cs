/*
 * Ties the page to its owning window's close. The modular project can veto closing, and its test
 * is shut down once the window has closed. The same part also handles conversion-table and
 * system-explorer selection, and gathers card Loaded and SizeChanged events into a single queued
 * arrangement that reports the measured card sizes to the designer.
 */
using TelteRex.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TelteRex.Views;

public partial class SystemIntegrationPage
{
    /// <summary>
    /// Called from OnLoaded. Nothing happens when there is no window yet or when the owner has not
    /// changed. The view model is captured now, so the close handlers use it even if DataContext
    /// changes later.
    /// </summary>
    private void AttachModularProjectLifetime()
    {
        var owner = Window.GetWindow(this);
        if (owner is null || owner == _modularProjectOwner)
        {
            return;
        }

        DetachModularProjectLifetime();
        _modularProjectOwner = owner;
        _modularProjectOwnerViewModel = DataContext as SystemIntegrationViewModel;
        owner.Closing += OnModularProjectOwnerClosing;
        owner.Closed += OnModularProjectOwnerClosed;
    }

    private void OnModularProjectOwnerClosing(object? sender, CancelEventArgs args)
    {
        // If an earlier handler already cancelled the close, the project is not asked to confirm.
        if (args.Cancel)
        {
            return;
        }

        // Comparing with false means a missing view model never blocks closing.
        if (_modularProjectOwnerViewModel?.ConfirmModularProjectClose() == false)
        {
            args.Cancel = true;
        }
    }

    private void OnModularProjectOwnerClosed(object? sender, EventArgs args)
    {
        // After the window has closed, the project test is closed and the handlers are removed, so
        // the closed window is no longer referenced.
        _modularProjectOwnerViewModel?.CloseModularProjectTest();
        DetachModularProjectLifetime();
    }

    private void DetachModularProjectLifetime()
    {
        if (_modularProjectOwner is null)
        {
            return;
        }

        _modularProjectOwner.Closing -= OnModularProjectOwnerClosing;
        _modularProjectOwner.Closed -= OnModularProjectOwnerClosed;
        _modularProjectOwner = null;
        _modularProjectOwnerViewModel = null;
    }

    // Choosing a signal in the conversion table updates that row's ID.
    private void ProtocolMapSignalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no removed items, the combo box is only getting its first value, not a user's
        // change, so nothing is written.
        if (e.RemovedItems.Count == 0)
        {
            return;
        }

        if (sender is not ComboBox { DataContext: ProtocolMapEntryDraftItem draft }
            || ((ComboBox)sender).SelectedItem is not ProtocolSignalOption option)
        {
            return;
        }

        if (DataContext is SystemIntegrationViewModel vm && !string.IsNullOrWhiteSpace(option.Id))
        {
            vm.SelectProtocolMapSignal(draft, option.Id);
        }
    }

    private void SignalNode_Loaded(object sender, RoutedEventArgs e)
    {
        QueueSignalNodeLayout();
    }

    private void SignalNode_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueSignalNodeLayout();
    }

    /// <summary>
    /// Many Loaded and SizeChanged events are merged into one queued arrangement pass.
    /// </summary>
    private void QueueSignalNodeLayout()
    {
        if (_signalLayoutPending)
        {
            return;
        }

        _signalLayoutPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            _signalLayoutPending = false;
            // Arranging is skipped during a card drag so it does not fight the previewed
            // positions.
            if (!IsLoaded || _draggedSignalNode is not null
                || DataContext is not SystemIntegrationViewModel { VisualDesigner: { } designer } viewModel)
            {
                return;
            }

            var sizes = new Dictionary<VisualGraphNodeItem, (double Width, double Height)>();
            foreach (var node in designer.SignalNodes)
            {
                if (SignalNodesItemsControl.ItemContainerGenerator.ContainerFromItem(node)
                        is not FrameworkElement { ActualWidth: > 0, ActualHeight: > 0 } container)
                {
                    // If any card lacks a measured container, the whole pass stops. A later Loaded
                    // or SizeChanged queues it again.
                    return;
                }

                sizes[node] = (container.ActualWidth, container.ActualHeight);
            }

            designer.ArrangeSignalNodes(sizes);
        }, DispatcherPriority.Loaded);
    }

    private readonly Dictionary<VisualGraphNodeItem, Point> _draggedSignalNodeStarts = new();

    private void SystemSignalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selects the chosen signal's owner in the main window's system context.
        if (e.AddedItems.Count > 0
            && e.AddedItems[0] is SystemSignalExplorerItem item
            && Window.GetWindow(this)?.DataContext is MainWindowViewModel main)
        {
            main.SystemContext.SourceIndex = 0;
            main.SystemContext.Select(item.Definition.OwnerId!.Value);
        }
    }
}
