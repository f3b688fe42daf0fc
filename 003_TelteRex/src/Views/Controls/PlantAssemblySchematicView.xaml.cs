/*
 * Renders an AssemblySchematic scene onto DiagramCanvas as arrowed edge lines, text or clickable
 * loop labels, and clickable node cards. Clicks become string keys passed to SelectElementCommand.
 * Draw runs on Scene changes and on Loaded. A signature of theme and geometry decides whether
 * visuals are cleared and rebuilt, while every call refreshes text, borders, tooltips and
 * automation names through the cached _nodes and _labels. The wheel handler hands vertical
 * scrolling to an enclosing scroll viewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TelteRex.Models;

namespace TelteRex.Views.Controls;

public partial class PlantAssemblySchematicView : UserControl
{
	/// <summary>
	/// Any new Scene value triggers Draw, even one that only changes telemetry text.
	/// </summary>
	public static readonly DependencyProperty SceneProperty =
		DependencyProperty.Register(
			nameof(Scene),
			typeof(AssemblySchematic),
			typeof(PlantAssemblySchematicView),
			new PropertyMetadata(null, (d, _) => ((PlantAssemblySchematicView)d).Draw()));

	public static readonly DependencyProperty SelectElementCommandProperty =
		DependencyProperty.Register(
			nameof(SelectElementCommand),
			typeof(ICommand),
			typeof(PlantAssemblySchematicView));

	public AssemblySchematic? Scene
	{
		get => (AssemblySchematic?)GetValue(SceneProperty);
		set => SetValue(SceneProperty, value);
	}

	public ICommand? SelectElementCommand
	{
		get => (ICommand?)GetValue(SelectElementCommandProperty);
		set => SetValue(SelectElementCommandProperty, value);
	}

	/// <summary>
	/// Maps each node Id to its card and three text blocks, so later Draw calls can update text
	/// without recreating elements.
	/// </summary>
	private readonly Dictionary<string, (Button Card, TextBlock Title, TextBlock Detail, TextBlock Status)> _nodes = [];
	/// <summary>
	/// Kept in the same order as Scene.Labels so the update loop can pair them by index. Label
	/// count and positions are part of the signature, so the pairing stays aligned.
	/// </summary>
	private readonly List<TextBlock> _labels = [];
	/// <summary>
	/// Starts empty, so the first Draw that has a scene always builds the visuals.
	/// </summary>
	private string _layout = "";

	public PlantAssemblySchematicView()
	{
		InitializeComponent();
		Loaded += (_, _) => Draw();
	}

	/// <summary>
	/// With Shift held, the wheel scrolls this viewer sideways. Otherwise the nearest enclosing
	/// ScrollViewer with vertical room scrolls, and the event stays unhandled if there is none. A
	/// positive Delta lowers the offset, toward the top or left.
	/// </summary>
	private void Diagram_MouseWheel(object sender, MouseWheelEventArgs e)
	{
		var viewer = (ScrollViewer)sender;
		if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
		{
			viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
			e.Handled = true;
		}
		else
		{
			for (var parent = VisualTreeHelper.GetParent(viewer);
				parent is not null;
				parent = VisualTreeHelper.GetParent(parent))
			{
				if (parent is ScrollViewer ancestor && ancestor.ScrollableHeight > 0)
				{
					ancestor.ScrollToVerticalOffset(ancestor.VerticalOffset - e.Delta);
					e.Handled = true;
					break;
				}
			}
		}
	}

	/// <summary>
	/// True when the page background averages below mid-gray. For example, RGB (32,32,32) sums to
	/// 96, which is under 384. A missing or non-solid brush counts as light.
	/// </summary>
	private bool DarkSurface =>
		TryFindResource("ApplicationPageBackgroundBrush") is SolidColorBrush brush &&
		(brush.Color.R + brush.Color.G + brush.Color.B) < 384;

	/// <summary>
	/// Error and any unlisted kind fall to the red default. A new brush is created on each call.
	/// </summary>
	private Brush Color(string kind)
	{
		var color = kind switch
		{
			"Evaporator" => DarkSurface ? System.Windows.Media.Color.FromRgb(50, 145, 210) : System.Windows.Media.Color.FromRgb(18, 89, 146),
			"Condenser" or "Tower" => DarkSurface ? System.Windows.Media.Color.FromRgb(195, 137, 35) : System.Windows.Media.Color.FromRgb(139, 85, 0),
			"Signal" => DarkSurface ? System.Windows.Media.Color.FromRgb(154, 118, 193) : System.Windows.Media.Color.FromRgb(110, 69, 157),
			_ => DarkSurface ? System.Windows.Media.Color.FromRgb(220, 65, 65) : System.Windows.Media.Color.FromRgb(188, 33, 33)
		};
		return new SolidColorBrush(color);
	}

	/// <summary>
	/// The command runs only when one is bound and CanExecute accepts the key.
	/// </summary>
	private void Select(string key)
	{
		if (SelectElementCommand?.CanExecute(key) is true)
		{
			SelectElementCommand.Execute(key);
		}
	}

	private static void Place(FrameworkElement element, double x, double y)
	{
		Canvas.SetLeft(element, x);
		Canvas.SetTop(element, y);
	}

	private void Draw()
	{
		// Loaded calls Draw again, so a Scene set before loading still gets drawn.
		if (!IsLoaded || Dispatcher.HasShutdownStarted || DiagramCanvas is null)
		{
			return;
		}

		var value = Scene;
		if (value is null)
		{
			return;
		}

		ModeText.Text = value.Mode;
		DiagramCanvas.Width = value.Width;
		DiagramCanvas.Height = value.Height;

		// Persistent telemetry updates frequently; recreate geometry only when the
		// translated topology actually changes.
		var layout = $"{DarkSurface}|{string.Join(";", value.Nodes.Select(n => $"{n.Id}:{n.X}:{n.Y}:{n.Width}:{n.Height}"))}|{string.Join(";", value.Edges.Select(e => e.Id + string.Join(",", e.Points)))}|{string.Join(";", value.Labels.Select(l => $"{l.X}:{l.Y}:{l.Width}:{l.Kind}"))}";
		if (_layout != layout)
		{
			_layout = layout;
			// Children are added as edges, then labels, then nodes, so cards sit above lines. The
			// lines ignore hit testing, so they never block clicks.
			DiagramCanvas.Children.Clear();
			_nodes.Clear();
			_labels.Clear();

			foreach (var edge in value.Edges)
			{
				// Fewer than two points give neither a line nor an arrow direction.
				if (edge.Points.Count < 2)
				{
					continue;
				}
				var points = new PointCollection(edge.Points.Select(point => new Point(point.X, point.Y)));

				var polyline = new Polyline
				{
					Points = points,
					Stroke = Color(edge.Kind),
					StrokeThickness = 2.2,
					StrokeDashArray = edge.Dashed ? new DoubleCollection { 4, 3 } : null,
					IsHitTestVisible = false
				};
				DiagramCanvas.Children.Add(polyline);

				// The arrowhead's tip is on the last point, with its base 8 units back and 4 units
				// to either side. A final segment from (0,0) to (10,0) gives (10,0), (2,4) and
				// (2,-4). A near-zero segment gets no arrowhead.
				var end = points[^1];
				var direction = end - points[^2];
				if (direction.Length >= 0.01)
				{
					direction.Normalize();
					var side = new Vector(-direction.Y, direction.X);
					DiagramCanvas.Children.Add(new Polygon
					{
						Points = new PointCollection { end, end - direction * 8 + side * 4, end - direction * 8 - side * 4 },
						Fill = Color(edge.Kind),
						IsHitTestVisible = false
					});
				}
			}

			foreach (var label in value.Labels)
			{
				var text = new TextBlock
				{
					Width = label.Width,
					TextWrapping = TextWrapping.Wrap,
					FontSize = 12
				};
				if (label.Kind == "Text")
				{
					text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
				}
				else
				{
					text.Foreground = Color(label.Kind);
				}
				// Labels with these prefixes become buttons that select "loop:" plus the label
				// kind. The text sizes itself, and the button is capped at the label width.
				if (label.Text.StartsWith("Chilled water ·", StringComparison.Ordinal) ||
					label.Text.StartsWith("Condenser water ·", StringComparison.Ordinal))
				{
					text.Width = double.NaN;
					var button = new Button
					{
						Content = text,
						Padding = new Thickness(4, 1, 4, 1),
						MaxWidth = label.Width
					};
					button.SetResourceReference(FrameworkElement.StyleProperty, "DefaultButtonStyle");
					button.Click += (_, _) => Select("loop:" + label.Kind);
					Place(button, label.X, label.Y);
					DiagramCanvas.Children.Add(button);
				}
				else
				{
					Place(text, label.X, label.Y);
					DiagramCanvas.Children.Add(text);
				}
				_labels.Add(text);
			}

			foreach (var node in value.Nodes)
			{
				var title = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxHeight = 38, TextTrimming = TextTrimming.CharacterEllipsis };
				var detail = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 3) };
				var status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxHeight = 32 };
				foreach (var text in new[] { title, detail, status })
				{
					text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
				}
				var panel = new StackPanel();
				panel.Children.Add(title);
				panel.Children.Add(detail);
				panel.Children.Add(status);
				var card = new Button
				{
					Content = panel,
					Width = node.Width,
					Height = node.Height,
					Padding = new Thickness(10, 6, 10, 6),
					HorizontalContentAlignment = HorizontalAlignment.Stretch,
					VerticalContentAlignment = VerticalAlignment.Top
				};
				card.SetResourceReference(FrameworkElement.StyleProperty, "DefaultButtonStyle");
				card.SetResourceReference(Control.BackgroundProperty, "CardSurfaceBackgroundBrush");
				// Tower cards select the fixed key tower; every other card selects by its machine
				// id.
				var key = node.Kind == "Tower" ? "tower" : "machine:" + node.MachineId;
				card.Click += (_, _) => Select(key);
				Place(card, node.X, node.Y);
				DiagramCanvas.Children.Add(card);
				// Add throws if two nodes share an Id.
				_nodes.Add(node.Id, (card, title, detail, status));
			}
		}

		// Runs on every Draw, whether or not a rebuild happened.
		for (var i = 0; i < value.Labels.Count; i++)
		{
			_labels[i].Text = value.Labels[i].Text;
		}
		foreach (var node in value.Nodes)
		{
			var item = _nodes[node.Id];
			item.Title.Text = node.Title;
			item.Detail.Text = node.Detail;
			item.Status.Text = node.Status;
			// Error outranks selection, and selection outranks the kind colour. Either of the
			// first two also raises the border from 1.5 to 3.
			item.Card.BorderBrush = node.IsError ? Color("Error") : node.Selected ? Color("Signal") : Color(node.Kind);
			item.Card.BorderThickness = new Thickness(node.IsError || node.Selected ? 3 : 1.5);
			item.Card.ToolTip = $"{node.Title}\n{node.Detail}\n{node.Status}";
			AutomationProperties.SetName(item.Card, $"{node.Title}. {node.Detail}. {node.Status}");
		}
	}
}
