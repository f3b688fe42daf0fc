/*
 * Connects the control to a PlantCompositionViewModel taken from its DataContext while loaded. It
 * subscribes to page changes and focus requests and hands the owning window to the view model. A
 * page change scrolls the content back to the top. A focus request expands a matching Expander and
 * brings the named element into view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class PlantCompositionWorkspace : UserControl
{
	public static readonly DependencyProperty IsHostedInSetupProperty =
		DependencyProperty.Register(
			nameof(IsHostedInSetup),
			typeof(bool),
			typeof(PlantCompositionWorkspace),
			new PropertyMetadata(false));

	public bool IsHostedInSetup
	{
		get => (bool)GetValue(IsHostedInSetupProperty);
		set => SetValue(IsHostedInSetupProperty, value);
	}

	private PlantCompositionViewModel? _workflow;

	public PlantCompositionWorkspace()
	{
		InitializeComponent();
		Loaded += (_, _) => AttachWorkflow();
		DataContextChanged += (_, _) =>
		{
			if (IsLoaded)
			{
				AttachWorkflow();
			}
		};
		Unloaded += (_, _) => DetachWorkflow();
	}

	private void AttachWorkflow()
	{
		// Detaching first stops repeated Loaded or DataContextChanged calls from subscribing
		// twice. A DataContext of another type leaves nothing attached.
		DetachWorkflow();
		_workflow = DataContext as PlantCompositionViewModel;
		if (_workflow is not null)
		{
			_workflow.PropertyChanged += OnWorkflowChanged;
			_workflow.FocusAssemblyElementRequested += FocusElement;
		}

		_workflow?.AttachApplicationOwner(Window.GetWindow(this));
	}

	private void DetachWorkflow()
	{
		if (_workflow is not null)
		{
			_workflow.FocusAssemblyElementRequested -= FocusElement;
			_workflow.PropertyChanged -= OnWorkflowChanged;
		}
		_workflow = null;
	}

	private void OnWorkflowChanged(object? sender, PropertyChangedEventArgs args)
	{
		// Casting Content here requires the control's content to be a ScrollViewer.
		if (args.PropertyName == nameof(PlantCompositionViewModel.ComposerPage))
		{
			((ScrollViewer)Content).ScrollToTop();
		}
	}

	private void FocusElement(string name)
	{
		// Expanded ancestors and newly rebuilt editors need a layout pass before the
		// target can be measured and brought into view.
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
		{
			// A name that is not found is ignored.
			if (FindName(name) is not FrameworkElement element)
			{
				return;
			}
			if (element is Expander expander)
			{
				expander.IsExpanded = true;
			}
			UpdateLayout();
			element.BringIntoView();
		});
	}
}
