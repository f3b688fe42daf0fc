/*
 * Shows the user manual as a contents tree, a search box and a reader that renders the selected
 * page's text as a flow document. The view model holds the contents and page state. The window
 * re-renders when the page body changes and scrolls the tree when the selection changes. It
 * refreshes the model on license, language and activation events and when a five-second
 * readability check sees a difference. Closing sets a flag and detaches the service, timer and
 * view-model handlers so that late callbacks stop.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class UserManualWindow : Window
{
    private readonly ILicenseService _license;
    private readonly ILocalizationService _localization;
    private readonly UserManualViewModel _viewModel;
    private readonly DispatcherTimer _accessTimer;
    private string _accessSignature = "";
    private bool _closed;
    /// <summary>
    /// Set once the native window exists; the title bar can only be themed after that, so earlier
    /// Background changes are skipped.
    /// </summary>
    private bool _sourceReady;

    public UserManualWindow(
        ILicenseService license,
        ILocalizationService localization)
    {
        _license = license;
        _localization = localization;
        _viewModel = new UserManualViewModel(license, localization);
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += ViewModelChanged;
        _license.LicenseChanged += SettingsChanged;
        _localization.LanguageChanged += SettingsChanged;
        Activated += SettingsChanged;
        Closed += OnClosed;
        PreviewKeyDown += OnKeyDown;
        SourceInitialized += (_, _) =>
        {
            _sourceReady = true;
            UpdateTitleBar();
        };
        // This constructor overload starts the timer at once; OnClosed stops it.
        _accessTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(5),
            DispatcherPriority.Background,
            CheckAccess,
            Dispatcher);
        // Runs after InitializeComponent because it needs PageReader.
        RenderPage();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == Control.BackgroundProperty && _sourceReady)
            UpdateTitleBar();
    }

    public void OpenTopic(string topic) => _viewModel.OpenTopic(topic);

    private void UpdateTitleBar()
    {
        if (Background is SolidColorBrush brush)
        {
            // A background whose channels sum below 384, an average under 128, counts as dark: RGB
            // 32,32,32 sums to 96 and passes true.
            WindowsThemeHelper.SetTitleBarTheme(this,
                brush.Color.R + brush.Color.G + brush.Color.B < 384);
        }
    }

    private void SettingsChanged(object? sender, EventArgs e)
    {
        // License and language events may arrive on another thread, so the handler re-posts itself
        // to this window's dispatcher; the closed check then drops calls that were queued before
        // closing.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => SettingsChanged(sender, e));
            return;
        }
        if (_closed) return;
        _viewModel.Refresh();
    }

    // The set of readable pages can change without an event; the 5 s
    // tick rebuilds the contents only when that set actually changes.
    private void CheckAccess(object? sender, EventArgs e)
    {
        // One True or False per page in catalog order, comma-joined, so any page changing
        // readability changes the string.
        string signature = string.Join(',',
            UserManualCatalog.Chapters.SelectMany(c =>
                c.Pages.Select(id => UserManualCatalog.CanReadPage(id, _license))));
        if (signature == _accessSignature) return;
        _accessSignature = signature;
        _viewModel.Refresh();
    }

    private void ViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UserManualViewModel.PageBody))
            RenderPage();
        // Deferred to Loaded priority so the tree can generate item containers before they are
        // looked up.
        if (e.PropertyName == nameof(UserManualViewModel.SelectedPageId))
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, BringSelectedIntoView);
    }

    private void BringSelectedIntoView()
    {
        if (_closed || _viewModel.SelectedPageId is not { } pageId)
            return;
        foreach (var chapter in _viewModel.Contents)
        {
            var page = chapter.Children.FirstOrDefault(p => p.Id == pageId);
            if (page == null) continue;
            if (ContentsTree.ItemContainerGenerator.ContainerFromItem(chapter)
                    is not TreeViewItem chapterItem) continue;
            // Expanding and forcing layout makes the chapter generate its page containers; if the
            // page still has none, the search stops.
            chapterItem.IsExpanded = true;
            chapterItem.UpdateLayout();
            if (chapterItem.ItemContainerGenerator.ContainerFromItem(page)
                    is not TreeViewItem pageItem) break;
            pageItem.BringIntoView();
            break;
        }
    }

    private void RenderPage()
    {
        // The document language follows the UI language, with ZH mapped to zh-CN and other codes
        // lowercased, so DE becomes de.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 15,
            TextAlignment = TextAlignment.Left,
            PagePadding = new Thickness(0, 0, 12, 12),
            Language = XmlLanguage.GetLanguage(
                _localization.CurrentLanguage.Code == "ZH" ? "zh-CN"
                : _localization.CurrentLanguage.Code.ToLowerInvariant())
        };
        // A resource reference, so a theme switch re-tints this document too.
        document.SetResourceReference(FlowDocument.ForegroundProperty, "TextFillColorPrimaryBrush");
        // Carriage returns are dropped so CRLF and LF bodies split alike; blank lines are skipped,
        // and a leading "## " marks a heading, so "## Setup" becomes an 18 pt semibold "Setup"
        // with extra space above.
        foreach (var raw in _viewModel.PageBody.Replace("\r", "")
                     .Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            bool heading = raw.StartsWith("## ", StringComparison.Ordinal);
            var paragraph = new Paragraph(new Run(heading ? raw[3..] : raw))
            {
                Margin = new Thickness(0, heading ? 18 : 0, 0, 10),
                LineHeight = 23
            };
            if (heading)
            {
                paragraph.FontSize = 18;
                paragraph.FontWeight = FontWeights.SemiBold;
            }
            document.Blocks.Add(paragraph);
        }
        PageReader.Document = document;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // A later render may already have replaced the document, in which case this stale
            // scroll-to-top is skipped.
            if (_closed || !ReferenceEquals(PageReader.Document, document)) return;
            PageReader.UpdateLayout();
            FindScrollViewer(PageReader)?.ScrollToHome();
        });
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer in visual-tree order, or null.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer viewer)
                return viewer;
            if (FindScrollViewer(child) is { } descendant)
                return descendant;
        }
        return null;
    }

    private void Contents_SelectedItemChanged(object sender,
        RoutedPropertyChangedEventArgs<object> e)
    {
        // Selecting a chapter opens its first page; a leaf opens itself.
        if (e.NewValue is UserManualNode node)
            _viewModel.SelectPage(
                node.Children.Count > 0 ? node.Children[0].Id : node.Id);
    }

    /// <summary>
    /// Handled in PreviewKeyDown so focused controls do not consume the keys first; Ctrl+F requires
    /// Control alone, so Ctrl+Shift+F does nothing.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.F
                   && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OnClosed(object? sender, EventArgs e)
    {
        // The flag is set before unsubscribing so callbacks already queued on the dispatcher
        // return early.
        _closed = true;
        _accessTimer.Stop();
        _accessTimer.Tick -= CheckAccess;
        _license.LicenseChanged -= SettingsChanged;
        _localization.LanguageChanged -= SettingsChanged;
        _viewModel.PropertyChanged -= ViewModelChanged;
        Activated -= SettingsChanged;
    }
}
