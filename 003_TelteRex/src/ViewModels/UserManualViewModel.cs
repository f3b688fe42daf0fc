/*
 * Shows a user manual in the current language, limited to the pages the license allows. Refresh
 * reloads the book for the current language and calls Rebuild. Rebuild filters chapters and pages
 * by license and search text, then reselects a page. SelectPage fills in the title, body and
 * breadcrumb. A change to the search text triggers a rebuild, except while Refresh is clearing it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class UserManualViewModel : ObservableObject {
	private readonly UserManualCatalog _catalog = new();
	private readonly ILicenseService _license;
	private readonly ILocalizationService _localization;
	private UserManualBook _book;
	private string? _pageId;
	/// <summary>
	/// _refreshing stops the search reset from rebuilding against the old book, and _rebuilding
	/// makes SelectPage ignore calls while Contents is being replaced.
	/// </summary>
	private bool _refreshing, _rebuilding;

	[ObservableProperty] private string _searchText = "";
	[ObservableProperty] private IReadOnlyList<UserManualNode> _contents = [];
	[ObservableProperty] private string _pageTitle = "", _pageBody = "", _breadcrumb = "";

	public UserManualViewModel(ILicenseService license, ILocalizationService localization) {
		_license = license;
		_localization = localization;
		_book = _catalog.Load(localization.CurrentLanguage.Code);
		Refresh();
	}
	public IReadOnlyDictionary<string, string> Labels => _book.Labels;
	public string Version => "QuavoDor " + GetType().Assembly.GetName().Version?.ToString(3);
	public string? SelectedPageId => _pageId;

	public void Refresh() {
		var book = _catalog.Load(_localization.CurrentLanguage.Code);
		_refreshing = true;
		// The search is cleared only when Load returns a different book instance, such as after a
		// language change.
		if (!ReferenceEquals(book, _book))
			SearchText = "";
		_book = book;
		_refreshing = false;
		OnPropertyChanged(nameof(Labels));
		Rebuild();
	}

	private void Rebuild() {
		var previousId = _pageId;
		var query = SearchText.Trim();
		_rebuilding = true;
		Contents = [.. UserManualCatalog.Chapters
			.Where(c => UserManualCatalog.CanRead(c, _license))
			.Select(c => new UserManualNode(c.Id, Labels[c.Id],
				[.. c.Pages.Where(id => UserManualCatalog.CanReadPage(id, _license))
					.Where(id => query.Length == 0
						|| _book.Pages[id].Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
						|| _book.Pages[id].Body.Contains(query, StringComparison.CurrentCultureIgnoreCase))
					.Select(id => new UserManualNode(id, _book.Pages[id].Title, []))]))
			.Where(c => c.Children.Count > 0)];
		_rebuilding = false;
		var pages = Contents.SelectMany(c => c.Children).ToArray();
		// Keeps the previous page if it is still listed, otherwise takes the first page; if
		// nothing is listed, the result is null and the empty hint is shown.
		SelectPage(pages.FirstOrDefault(p => p.Id == previousId)?.Id ?? pages.FirstOrDefault()?.Id);
	}

	public void OpenTopic(string? id) {
		SearchText = "";
		Refresh();
		// A null or unreadable id falls back to the "license" page.
		SelectPage(id is not null && UserManualCatalog.CanReadPage(id, _license) ? id : "license");
	}

	public void SelectPage(string? id) {
		if (_rebuilding)
			return;
		if (id is null || !UserManualCatalog.CanReadPage(id, _license)
			|| !_book.Pages.TryGetValue(id, out var page)) {
			_pageId = null;
			Breadcrumb = "";
			PageTitle = Labels["empty"];
			PageBody = Labels["empty_hint"];
		} else {
			_pageId = id;
			// The breadcrumb shows the label of the first chapter that lists this page.
			Breadcrumb = Labels[UserManualCatalog.Chapters.First(c => c.Pages.Contains(id)).Id];
			PageTitle = page.Title;
			PageBody = page.Body;
		}
		// A null _pageId clears the highlight on every node.
		foreach (var node in Contents.SelectMany(c => c.Children)) node.IsSelected = node.Id == _pageId;
		OnPropertyChanged(nameof(SelectedPageId));
	}

	partial void OnSearchTextChanged(string value) {
		if (!_refreshing)
			Rebuild();
	}
}
