/*
 * Builds a navigable tree of plant objects from either the active topology or the pending draft
 * package, and exposes the selected item's related items and signals. Refresh rebuilds the item
 * dictionary and Roots from the catalog objects, moves compressors and circuit-assigned cooling
 * towers under their circuits, then restores the previous selection and expanded nodes. Refresh
 * runs on a one-second background timer once Start is called, on topology, draft, language and
 * license events marshalled to the UI thread, and on source or open changes. A stamp comparison
 * skips rebuilds when nothing relevant changed. SelectCore fills Relationships and Signals and
 * raises SelectionChanged, and OpenEquipment jumps to the compressors page.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using System; using System.ComponentModel; using System.Windows.Threading; using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Views;
namespace TelteRex.ViewModels; public sealed partial class SystemContextViewModel : ObservableObject { private readonly PlantIntegrationTopologyService _topology; private readonly SystemIntegrationProjectPackageService _packages; private readonly VisualIntegrationGraphService _graph; private readonly ILicenseService _license; private readonly IServiceProvider _services; private readonly DispatcherTimer _timer; private int _topologyVersion,_openVersion; private bool _refreshing; private Dictionary<string,SystemContextItem> _items=new(StringComparer.Ordinal); private ProjectPlantTopologyDefinition _plant=new(); private IReadOnlyList<SystemSignalDefinition> _signals=[];
/// <summary>
/// This and the next field are compared by reference in Refresh, so a replaced package or topology
/// object forces a rebuild even when the text stamp is unchanged.
/// </summary>
private SystemIntegrationProjectPackage? _lastPackage;
private ProjectPlantTopologyDefinition? _lastPackageTopology;
/// <summary>
/// _stamp is the last rebuild key; _identity is the source identity of the last rebuild and decides
/// whether the previous selection id survives a rebuild.
/// </summary>
private string _stamp=string.Empty,_identity=string.Empty;
[ObservableProperty] private int _sourceIndex; [ObservableProperty] private bool _isOpen;
public ObservableCollection<SystemContextItem> Roots { get; } = [];
public ObservableCollection<SystemContextItem> Relationships { get; } = [];
public ObservableCollection<SystemContextSignal> Signals { get; } = [];
public SystemContextItem? Selected { get; private set; }
public bool HasSelection => Selected is not null;
public bool HasAccess => _license.HasFeature("EngineeringTuning")||_license.HasFeature("SystemIntegration");
/// <summary>
/// A revision of 0, a blank signature or the literal "none" all count as no active topology.
/// </summary>
public bool HasActiveTopology => _graph.ActiveRevision>0&&!string.IsNullOrWhiteSpace(_graph.ActiveSignature)&&_graph.ActiveSignature!="none";
public bool IsActiveSource => SourceIndex==1;
public string SourceLabel => Text(IsActiveSource?"Context_Active":"Context_Draft");
public string SourceHint => Text(IsActiveSource?"Context_ActiveHint":"Context_DraftHint");
public string EmptyMessage => Text(HasAccess?"Context_NoActive":"Context_License");
public string Breadcrumb { get { if(Selected is null)return EmptyMessage; return string.Join(" / ",Ancestors(Selected).Reverse().Select(x=>x.Name)); } }
public string SelectionDetails { get; private set; } = string.Empty;
public string ProjectName { get; private set; } = string.Empty;
public string SignalHeading => $"{Text("Context_Signals")} ({Signals.Count})";
public string RelationshipHeading => $"{Text("Context_Relationships")} ({Relationships.Count})";
public int SelectedCircuit => Selected?.CircuitNumber ?? 0;
public int SelectedCompressor => Selected?.CompressorNumber ?? 0;
public bool HasSelectedCompressor => SelectedCompressor > 0;
/// <summary>
/// Falls back to the key itself when there is no application or the resource is missing or not a
/// string.
/// </summary>
private static string Text(string key) => System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
/// <summary>
/// The initial source is active only when an active topology exists. Every subscribed event goes
/// through Changed, which bumps _topologyVersion so the next stamp differs. A draft opening also
/// bumps _openVersion, which changes the draft identity and so drops the old selection.
/// </summary>
public SystemContextViewModel(PlantIntegrationTopologyService topology,SystemIntegrationProjectPackageService packages,VisualIntegrationGraphService graph,ILicenseService license,ILocalizationService localization,IServiceProvider services)
{_topology=topology;_packages=packages;_graph=graph;_license=license;_services=services;_sourceIndex=HasActiveTopology?1:0;_timer=new DispatcherTimer(DispatcherPriority.Background) { Interval=TimeSpan.FromSeconds(1) };_timer.Tick+=(_,_)=>Refresh();topology.TopologyChanged+=(_,_)=>Changed();topology.ActiveTopologyChanged+=(_,_)=>Changed();packages.ProjectDraftOpened+=_=>OnUi(()=>{_openVersion++;Changed();});localization.LanguageChanged+=(_,_)=>Changed();license.LicenseChanged+=(_,_)=>Changed();Refresh();}
public void Start(){Refresh();_timer.Start();}
public void Stop()=>_timer.Stop();
/// <summary>
/// Uses the same source choice as Refresh: the pending package's topology first, then the current
/// one.
/// </summary>
internal ProjectPlantTopologyDefinition GetOverviewTopology(bool active)=>active ? _topology.Active : (_packages.PendingPackage?.PlantTopology ?? _topology.Current);
internal string? DraftProjectName=>_packages.PendingPackage?.System.Name;
/// <summary>
/// Runs inline on the UI thread or when no application exists; otherwise it queues the action
/// asynchronously.
/// </summary>
private static void OnUi(Action a){if(System.Windows.Application.Current?.Dispatcher is { } d&&!d.CheckAccess()){d.BeginInvoke(a);return;}a();}
private void Changed(){OnUi(()=>{_topologyVersion++;Refresh();});}
[RelayCommand] private void Toggle()=>IsOpen=!IsOpen;
[RelayCommand] private void Close()=>IsOpen=false;
[RelayCommand] private void SelectRelated(SystemContextItem? item){if(item is not null)Select(item.Id);}
public event EventHandler? SelectionChanged;
/// <summary>
/// Clearing _identity makes the next rebuild treat the selection as foreign, so "plant" is selected
/// after switching source.
/// </summary>
partial void OnSourceIndexChanged(int value){_identity=string.Empty;Refresh();}
partial void OnIsOpenChanged(bool value){ if(value)Refresh(); }
public void Refresh(){
 // Guards against re-entry, because SelectCore raises property changes and SelectionChanged, whose
 // handlers may call Select, which calls Refresh.
 if(_refreshing)return;
 _refreshing=true;
 try{
  // For example, the draft source with _openVersion 2 yields "draft:2:" followed by the package
  // system id, or the graph project id when there is no package.
  string identity=IsActiveSource ? "active:"+_graph.ActiveSignature : $"draft:{_openVersion}:{_packages.PendingPackage?.System.Id??_graph.ProjectId}";
  var stamp=identity+"|"+_topologyVersion+"|"+HasAccess+"|"+HasActiveTopology+"|"+_packages.PendingPackage?.System.Name;
  var pendingPackage=_packages.PendingPackage;
  if(stamp==_stamp&&ReferenceEquals(pendingPackage,_lastPackage)&&ReferenceEquals(pendingPackage?.PlantTopology,_lastPackageTopology))return;
  _stamp=stamp;
  _lastPackage=pendingPackage;
  _lastPackageTopology=pendingPackage?.PlantTopology;
  // The expanded ids are captured before _items is cleared so expansion survives the rebuild.
  string? old=identity==_identity?Selected?.Id:null;var expanded=_items.Values.Where(x=>x.IsExpanded).Select(x=>x.Id).ToHashSet();
  _identity=identity;_items.Clear();Roots.Clear();Selected=null;ProjectName=IsActiveSource ? _graph.GetActiveDocumentSnapshot()?.Name ?? Text("Context_Active") : _packages.PendingPackage?.System.Name ?? Text("Context_CurrentConfiguration");
  // The draft source needs only access, while the active source also needs an active topology;
  // otherwise the tree stays empty and _plant keeps its previous value.
  if(HasAccess&&(IsActiveSource?HasActiveTopology:true))
  {
   _plant=IsActiveSource ? _topology.Active : _packages.PendingPackage?.PlantTopology ?? _topology.Current;_signals=PlantSystemSignalCatalogService.BuildSignals(_plant);
   foreach(var o in PlantSystemSignalCatalogService.BuildObjects(_plant))_items.Add(o.Id.Value,new() {Definition=o});
   foreach(var item in _items.Values)
   {
    var id=item.Definition.ParentId?.Value;
    // A compressor is always re-parented to its circuit regardless of its definition parent, e.g.
    // compressor-3 with CircuitNumber 2 goes under circuit-2.
    var compressor=_plant.Compressors.FirstOrDefault(c=>item.Id==$"compressor-{c.Number}");
    if(compressor is not null){item.CompressorNumber=compressor.Number;id=$"circuit-{compressor.CircuitNumber}";}
    // Only an enabled tower with circuit assignment moves under the circuit's condenser node.
    var towerForCondensers=_plant.CoolingTowers.FirstOrDefault(t=>t.Enabled&&t.UseCircuitAssignment&&item.Id==$"cooling-tower-{t.Number}");
    if(towerForCondensers is not null)id=$"circuit-{towerForCondensers.CircuitNumber}-condenser";
    // Every item is already in _items, so lookup order does not matter; an item whose parent id is
    // missing becomes a root.
    if(id is not null&&_items.TryGetValue(id,out var parent)){item.Parent=parent;parent.Children.Add(item);}else Roots.Add(item);
    item.IsExpanded=item.Id=="plant"||expanded.Contains(item.Id);
   }
   // This runs after the tree is complete: the first circuit whose id is the item or one of its
   // ancestors gives the number, otherwise 0.
   foreach(var item in _items.Values)item.CircuitNumber=_plant.Circuits.FirstOrDefault(c=>Ancestors(item).Any(a=>a.Id==$"circuit-{c.Number}"))?.Number??0;
  }else _signals=[];
  // If the tree is empty, "plant" is not found and SelectCore leaves Selected null.
  SelectCore(old is not null&&_items.ContainsKey(old)?old:"plant");
  OnPropertyChanged(nameof(HasAccess));OnPropertyChanged(nameof(HasActiveTopology));OnPropertyChanged(nameof(ProjectName));OnPropertyChanged(nameof(IsActiveSource));OnPropertyChanged(nameof(SourceLabel));OnPropertyChanged(nameof(SourceHint));OnPropertyChanged(nameof(EmptyMessage));
 }finally{_refreshing=false;}
}
/// <summary>
/// Returns false for an id missing after the refresh, and true without re-raising notifications
/// when the id is already selected.
/// </summary>
public bool Select(string id){Refresh();if(!_items.ContainsKey(id))return false;if(Selected?.Id==id)return true;SelectCore(id);return true;}
/// <summary>
/// Setting SourceIndex refreshes only when the value actually changes; Select refreshes again
/// anyway.
/// </summary>
public void SelectForOverview(string id,bool active){SourceIndex=active?1:0;Select(id);}
private void SelectCore(string id){if(Selected is not null)Selected.IsSelected=false;Selected=_items.GetValueOrDefault(id);Relationships.Clear();Signals.Clear();SelectionDetails=string.Empty;
// Skip(1) expands only the ancestors, not the item itself. Details show model and refrigerant for
// a compressor, otherwise the kind, plus the member count when it exceeds 1. Refrigerant circuits
// and water systems list each other as related.
if(Selected is not null){Selected.IsSelected=true;foreach(var p in Ancestors(Selected).Skip(1))p.IsExpanded=true;var compressor=_plant.Compressors.FirstOrDefault(c=>c.Number==SelectedCompressor);SelectionDetails=compressor is null ? Selected.Kind : compressor.Model+" · "+compressor.Refrigerant;if(Selected.Definition.PhysicalMemberCount>1)SelectionDetails+=$" · {Text("Context_Members")}: {Selected.Definition.PhysicalMemberCount}";var related=new HashSet<string>(StringComparer.Ordinal);if(Selected.Parent is not null)related.Add(Selected.Parent.Id);foreach(var c in Selected.Children)related.Add(c.Id);if(Selected.Definition.Kind==SystemObjectKind.RefrigerantCircuit)foreach(var w in _items.Values.Where(x=>x.Definition.Kind==SystemObjectKind.WaterSystem))related.Add(w.Id);if(Selected.Definition.Kind==SystemObjectKind.WaterSystem)foreach(var r in _items.Values.Where(x=>x.Definition.Kind==SystemObjectKind.RefrigerantCircuit))related.Add(r.Id);
 // For example, slot "A" on circuit 1 gives "circuit-1-economizer-a"; it only appears if an item
 // with that id exists.
 if(compressor is not null&&!string.IsNullOrWhiteSpace(compressor.EconomizerSlot))related.Add($"circuit-{compressor.CircuitNumber}-economizer-{compressor.EconomizerSlot.ToLowerInvariant()}");
 // Relationships keep dictionary order; the signals owned by the selected object are sorted by
 // kind, then display name.
 foreach(var i in _items.Values.Where(x=>related.Contains(x.Id)))Relationships.Add(i);foreach(var s in _signals.Where(s=>s.OwnerId==Selected.Definition.Id).OrderBy(s=>s.Kind).ThenBy(s=>s.DisplayName))Signals.Add(new(s.Id.Value,IntegrationDisplayText.Localize(s.DisplayName),IntegrationDisplayText.Localize(SystemPointDisplayFormatter.Humanize(s.Kind.ToString())),s.EngineeringUnit.Symbol));}
// The command's can-execute is re-evaluated because it depends on SelectedCompressor.
foreach(var p in new[]{nameof(Selected),nameof(HasSelection),nameof(Breadcrumb),nameof(SelectionDetails),nameof(SelectedCircuit),nameof(SelectedCompressor),nameof(SignalHeading),nameof(RelationshipHeading)})OnPropertyChanged(p);OnPropertyChanged(nameof(HasSelectedCompressor));OpenEquipmentCommand.NotifyCanExecuteChanged();SelectionChanged?.Invoke(this,EventArgs.Empty);}
/// <summary>
/// Yields the item itself first, then each parent up to the root; Breadcrumb reverses this.
/// </summary>
private static IEnumerable<SystemContextItem> Ancestors(SystemContextItem item){for(var c=item;c is not null;c=c.Parent)yield return c;}
private bool CanOpenEquipment()=>HasAccess&&SelectedCompressor>0&&_license.HasFeature("LiveSystem");
/// <summary>
/// Refreshes first so _plant and the selection are current, then rechecks the guard before looking
/// up the configured and running compressor.
/// </summary>
[RelayCommand(CanExecute=nameof(CanOpenEquipment))] private void OpenEquipment(){Refresh();if(!CanOpenEquipment())return;var number=SelectedCompressor;var plant=_plant.Compressors.First(c=>c.Number==number);var instance=_services.GetRequiredService<CompressorsViewModel>().Compressors.FirstOrDefault(c=>c.CompressorNumber==number);
 // A missing running instance, or a model or refrigerant differing case-insensitively, shows a
 // mismatch message instead of navigating; otherwise the panel closes and the compressor is
 // revealed if the current page is the compressors page.
 if(instance is null||!string.Equals(instance.SelectedModel,plant.Model,StringComparison.OrdinalIgnoreCase)||!string.Equals(instance.SelectedRefrigerant.ToString(),plant.Refrigerant,StringComparison.OrdinalIgnoreCase)){SelectionDetails=Text("Context_EquipmentMismatch");OnPropertyChanged(nameof(SelectionDetails));return;}IsOpen=false;_services.GetRequiredService<INavigationService>().NavigateTo<CompressorsPage>();if(_services.GetRequiredService<MainWindowViewModel>().CurrentPage is CompressorsPage page)page.RevealCompressor(number);}
}
