/*
 * Handles the commands that create, open, save and edit a modular signal project draft held by
 * Session, and the commands that drive its isolated test runtime: activate, step, stop and submit
 * test values. Most commands run their work through Run, which turns a fixed set of exception
 * types into Status text. Edits go through Edit, which also marks the draft as user-edited and
 * rebuilds the view. RefreshDraft rebuilds the module list and then calls RefreshModule, which
 * rebuilds I/O maps, ports, points and binding choices, keeping each selection by id where it
 * still exists. Opening or creating a project first asks ConfirmDiscard.
 */
using System.IO;
using System.Net.Sockets;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    public bool HasSelectedModule => SelectedModule is not null;
    public bool HasSelectedPoint => SelectedPoint is not null;
    /// <summary>
    /// Reads the role currently being edited, not the stored role of SelectedPoint, so ApplyPoint
    /// sends a max age only when the edited role is ExternalObservation.
    /// </summary>
    public bool IsObservedPoint => PointRole == ProjectIoPointRole.ExternalObservation;
    [RelayCommand] private void NewOneModule() => NewExample(1);
    [RelayCommand] private void NewTwoModules() => NewExample(2);

    /// <summary>
    /// Creates an example with the given number of modules, after the user agrees to discard
    /// pending edits.
    /// </summary>
    private void NewExample(int count)
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        Run(() =>
        {
            Session.CreateExample(count);
            // Cleared so that a freshly generated example does not count as unsaved, even if
            // Session reports it as dirty.
            _hasUserEdits = false;
            RefreshDraft();
        }, "Created a draft signal example. Existing test state is retained until Activate test.");
    }

    [RelayCommand]
    private void Open()
    {
        // Cancelling the dialog leaves the draft untouched; OpenProjectFile asks about discarding
        // edits only after a file has been chosen.
        OpenFileDialog dialog = new()
        {
            Filter = "QuavoDor modular projects|*.quavodor|Standalone signal drafts|*.modbusmodules",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() == true)
        {
            OpenProjectFile(dialog.FileName);
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Only an existing .quavodor path is overwritten in place. Standalone drafts or unsaved
        // projects go through Save As, so a .modbusmodules file is never overwritten with the
        // project format.
        if (!string.IsNullOrEmpty(Session.ProjectPath) &&
            string.Equals(Path.GetExtension(Session.ProjectPath), ".quavodor", StringComparison.OrdinalIgnoreCase))
        {
            SaveProjectFile(Session.ProjectPath);
            return;
        }
        SaveAs();
    }

    [RelayCommand]
    private void SaveAs()
    {
        // Suggests the current path with its extension replaced, so "plant.modbusmodules" is
        // proposed as "plant.quavodor"; only the project format can be saved here.
        SaveFileDialog dialog = new()
        {
            Filter = "QuavoDor modular projects|*.quavodor",
            DefaultExt = ".quavodor",
            AddExtension = true,
            FileName = string.IsNullOrEmpty(Session.ProjectPath) ? "Modular project.quavodor" : Path.ChangeExtension(Session.ProjectPath, ".quavodor")
        };
        if (dialog.ShowDialog() == true)
        {
            SaveProjectFile(dialog.FileName);
        }
    }

    [RelayCommand]
    private void AddModule()
    {
        OpenFileDialog dialog = new()
        {
            Filter = "Reusable module definitions|*.modbusmodule.json|JSON|*.json",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The template is read inside Edit, so an unreadable or malformed file becomes status text
        // instead of an exception.
        Edit(() =>
        {
            var template = ModularSignalWorkspaceService.ReadTemplate(dialog.FileName);
            // Each instance gets "module-" plus a GUID in "N" form (32 hex digits, no hyphens), so
            // adding the same template twice yields two independent instances.
            Session.AddModule(template, "module-" + Guid.NewGuid().ToString("N"), template.DisplayName);
        }, "Added an independent module definition instance.");
    }

    [RelayCommand]
    private void AddIo()
    {
        if (SelectedModule is null)
        {
            return;
        }
        // The owner is taken before the dialog opens, so the I/O map is attached to the module
        // that was selected when the command started.
        string owner = SelectedModule.InstanceId;
        OpenFileDialog dialog = new() { Filter = "PointConfig XML|*.xml", CheckFileExists = true };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The default name counts the I/O maps shown for the selected module: with two listed, the
        // new map is "I/O 3". The XML file is read inside Edit, so read errors go to Status.
        Edit(() => Session.AddIo(owner, "io-" + Guid.NewGuid().ToString("N"), $"I/O {IoInstances.Count + 1}", File.ReadAllText(dialog.FileName), NewIoKind), "Added a separate embedded I/O map. No hardware connection was opened.");
    }

    [RelayCommand]
    private void ApplyPoint()
    {
        ModularPointRow? point = SelectedPoint;
        if (point is null)
        {
            return;
        }
        Edit(() => Session.ConfigurePoint(
            point.Reference,
            PointUnit,
            PointRole,
            PointWriter,
            IsObservedPoint && !string.IsNullOrWhiteSpace(PointMaxAge)
                ? double.Parse(PointMaxAge, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture)
                : null), "Point contract updated in the draft. Activate test to use these changes.");
    }

    [RelayCommand]
    private void BindInput()
    {
        // Binding needs a module, an input port and a source all selected; otherwise the command
        // does nothing.
        if (SelectedModule is null || SelectedInput is null || SelectedSource is null)
        {
            return;
        }
        Edit(() => Session.BindInput(SelectedModule.InstanceId, SelectedInput.Name, SelectedSource.Reference), "Input bound to the selected full-coordinate I/O source.");
    }

    [RelayCommand]
    private void DisconnectInput()
    {
        if (SelectedModule is null || SelectedInput is null)
        {
            return;
        }
        Edit(() => Session.DisconnectInput(SelectedModule.InstanceId, SelectedInput.Name), "Input disconnected in the draft. Required unconnected inputs prevent activation.");
    }

    [RelayCommand]
    private void BindFeedback()
    {
        if (SelectedModule is null || SelectedOutput is null || SelectedFeedback is null)
        {
            return;
        }
        Edit(() => Session.BindFeedback(SelectedModule.InstanceId, SelectedOutput.Name, SelectedFeedback.Reference), "Model feedback connected. This does not write a physical terminal.");
    }

    [RelayCommand]
    private void DisconnectFeedback()
    {
        // Only the feedback reference is needed, because the writer is identified by the source
        // point itself.
        if (SelectedFeedback is null)
        {
            return;
        }
        Edit(() => Session.DisconnectFeedback(SelectedFeedback.Reference), "Selected feedback writer disconnected in the draft.");
    }

    [RelayCommand]
    private void Review()
    {
        // Validates the draft and shows its diagnostics without starting a runtime.
        Run(() => ShowReview(Session.Review()));
    }

    [RelayCommand]
    private void ActivateTest()
    {
        Run(() =>
        {
            ScopedPlantActivationResult result = Session.ActivateTest();
            ShowReview(result);
            // The application-plant and local-scenario modes are switched off only when activation
            // succeeds; the runtime view is refreshed either way.
            if (result.Succeeded)
            {
                IsApplicationPlant = false;
                LocalScenario = false;
            }
            RefreshRuntime();
        });
    }

    public bool CanStep => Session.ActiveGeneration is not null;

    [RelayCommand]
    private void Step()
    {
        Run(() =>
        {
            // With no active generation nothing is stepped, but the runtime view is still
            // refreshed.
            if (Session.ActiveGeneration is Guid generation)
            {
                Session.Step(generation);
            }
            RefreshRuntime();
        });
    }

    [RelayCommand]
    private void Stop()
    {
        Run(() =>
        {
            if (Session.ActiveGeneration is Guid generation)
            {
                Session.Stop(generation);
            }
            // Both modes are reset even when no generation was active.
            IsApplicationPlant = false;
            LocalScenario = false;
            RefreshRuntime();
        }, "Modular plant/test stopped.");
    }

    [RelayCommand]
    private void SubmitTestValue()
    {
        // Uses _testGeneration rather than Session.ActiveGeneration; without a test generation or
        // a selected test input, the command does nothing.
        if (_testGeneration is not Guid generation || SelectedTestInput is not { } source)
        {
            return;
        }
        Run(() =>
        {
            // Boolean points accept "true" or "false" in any letter case after trimming; all other
            // types parse as a current-culture number. Bad text raises FormatException, which Run
            // shows as status.
            object parsed = source.Point.DataType == SystemPointDataType.Boolean
                ? bool.Parse(TestValue.Trim())
                : double.Parse(TestValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture);
            ScopedIoWriteResult result = Session.SubmitTestValue(generation, source.Reference, parsed, TestQuality);
            if (!result.Accepted)
            {
                // A rejected write is turned into an exception so that Run shows its message in
                // place of the success text, and RefreshRuntime is skipped.
                throw new InvalidOperationException(result.Message);
            }
            RefreshRuntime();
        }, "Test input submitted. Step the test to evaluate the modules.");
    }

    /// <summary>
    /// Both must hold: a session that is dirty with no user edit, such as a new example, does not
    /// trigger the discard prompt.
    /// </summary>
    public bool HasUnsavedEdits => _hasUserEdits && Session.IsDirty;

    /// <summary>
    /// A non-null _confirmDiscard callback replaces the message box; otherwise only a Yes answer
    /// allows the discard.
    /// </summary>
    public bool ConfirmDiscard() => !HasUnsavedEdits || (_confirmDiscard?.Invoke() ?? MessageBox.Show(
        "Discard unsaved modular project edits?", "Modular project",
        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);

    public bool OpenProjectFile(string path)
    {
        if (!ConfirmDiscard())
        {
            return false;
        }
        // Becomes true only after every step succeeds; Run swallows the listed failures, so a
        // false return is the caller's only sign that opening failed.
        bool opened = false;
        Run(() =>
        {
            Session.Open(path);
            _hasUserEdits = false;
            RefreshDraft();
            RefreshRuntime();
            // A newly opened project is shown in the full view on the first workspace tab.
            CompactOperatorView = false;
            SelectedWorkspaceTab = 0;
            opened = true;
        }, "Opened the modular project draft. Review and activate it to replace the current test.");
        return opened;
    }

    public bool SaveProjectFile(string path)
    {
        // Stays false if Session.Save throws one of the exception types Run handles; the edit flag
        // is then left as it was.
        bool saved = false;
        Run(() =>
        {
            Session.Save(path);
            _hasUserEdits = false;
            saved = true;
        }, "Saved modules, embedded I/O maps and bindings. Runtime observations and test state are not saved.");
        return saved;
    }

    public bool OpenProjectPackage(SystemIntegrationProjectPackage package, string path)
    {
        if (!ConfirmDiscard())
        {
            return false;
        }
        bool opened = false;
        Run(() =>
        {
            // Same sequence as OpenProjectFile, but loads an already read package together with
            // its path.
            Session.OpenPackage(package, path);
            _hasUserEdits = false;
            RefreshDraft();
            RefreshRuntime();
            CompactOperatorView = false;
            SelectedWorkspaceTab = 0;
            opened = true;
        }, "Opened the modular project draft. Activate test to replace its signal test; the main HVAC runtime is unchanged.");
        return opened;
    }

    public void CloseTest()
    {
        // The timer is stopped before the generation so no tick runs against a stopping runtime.
        // This method does not go through Run, so failures from Stop reach the caller.
        _nativeTimer?.Stop();
        if (Session.ActiveGeneration is Guid generation)
        {
            Session.Stop(generation);
        }
        IsApplicationPlant = false;
        LocalScenario = false;
    }

    private void ShowReview(ScopedPlantActivationResult result)
    {
        // On failure Status lists one "Code: Message" line per diagnostic.
        Status = result.Succeeded ? "Modular project validated. Test activation uses a fresh isolated runtime." : string.Join(Environment.NewLine, result.Diagnostics.Select(item => item.Code + ": " + item.Message));
    }

    /// <summary>
    /// The edit flag is set and the view rebuilt only when the action completes; a failed action
    /// leaves both unchanged.
    /// </summary>
    private void Edit(Action action, string message) => Run(() =>
    {
        action();
        _hasUserEdits = true;
        RefreshDraft();
    }, message);

    /// <summary>
    /// The success message is shown only if the action completes. A handled failure puts the
    /// exception text in Status; exception types outside the filter propagate and skip
    /// RefreshStatus.
    /// </summary>
    private void Run(Action action, string? message = null)
    {
        try
        {
            action();
            if (message is not null)
            {
                Status = message;
            }
        }
        catch (Exception exception) when (
            exception is SocketException or UnauthorizedAccessException or ArgumentException or
            InvalidOperationException or IOException or InvalidDataException or
            System.Text.Json.JsonException or System.Xml.XmlException or
            FormatException or OverflowException)
        {
            Status = exception.Message;
            // A CommunicationResourceException reaches this branch only if it also matches the
            // filter; its resource text goes to the channel status and its issues are passed on
            // for notification.
            if (exception is CommunicationResourceException resources)
            {
                ChannelResourceStatus = resources.Message;
                Status = "Communication startup stopped. Review Resources on this PC or the warning popup.";
                NotifyChannelResources(resources.Issues);
            }
        }
        RefreshStatus();
    }

    public void RefreshDraft()
    {
        RefreshCapacityDraft();
        // The selected id is captured before the list is cleared, so the same module is reselected
        // after the rebuild, falling back to the first module.
        string? selectedId = SelectedModule?.InstanceId;
        // Held true while collections are rebuilt and cleared in finally, so it is reset even if
        // CaptureDraft throws.
        _refreshing = true;
        try
        {
            ModularSignalProject project = Session.CaptureDraft();
            ProjectName = project.Program.Name;
            Modules.Clear();
            foreach (ProjectPlantModuleDefinition module in project.Program.Modules)
            {
                Modules.Add(module);
            }
            SelectedModule = Modules.FirstOrDefault(module => module.InstanceId == selectedId) ?? Modules.FirstOrDefault();
        }
        finally
        {
            _refreshing = false;
        }
        // The dependent views are rebuilt after the flag is cleared, starting from the newly
        // selected module.
        RefreshModule();
        RefreshNativeDraft();
        RefreshWaterDraft();
        RefreshProjectOverview();
        RefreshAssemblyDraft();
        RefreshStatus();
    }

    private void RefreshModule()
    {
        // I/O selection is kept by id; input and output port selections below always reset to the
        // first entry.
        string? selectedIoId = SelectedIo?.Id;
        _refreshing = true;
        try
        {
            IoInstances.Clear();
            InputPorts.Clear();
            OutputPorts.Clear();
            ProjectPlantModuleDefinition? module = SelectedModule;
            if (module is not null)
            {
                // Only I/O maps whose owner id matches the selected module are listed.
                foreach (ProjectIoInstanceDefinition io in Session.CaptureDraft().Program.IoInstances.Where(io => io.OwnerModuleId == module.InstanceId))
                {
                    IoInstances.Add(io);
                }
                foreach (ProjectPlantModulePortDefinition port in module.Ports.Where(port => port.IsAuthored))
                {
                    (port.Direction == "Input" ? InputPorts : OutputPorts).Add(new(port.Name, $"{port.Name} · {port.SignalType}/{port.Dimension}", port.SignalType, port.Dimension));
                }
            }
            SelectedIo = IoInstances.FirstOrDefault(io => io.Id == selectedIoId) ?? IoInstances.FirstOrDefault();
            SelectedInput = InputPorts.FirstOrDefault();
            SelectedOutput = OutputPorts.FirstOrDefault();
        }
        finally
        {
            _refreshing = false;
        }
        OnPropertyChanged(nameof(HasSelectedModule));
        RefreshPoints();
        RefreshChoices();
        RefreshIoRouting();
        RefreshEquipmentDraft();
        RefreshNativeDraft();
    }

    private void RefreshPoints()
    {
        ProjectIoPointReference? selected = SelectedPoint?.Reference;
        Points.Clear();
        if (SelectedIo is { } io)
        {
            // The raw PointConfig entries are keyed by (Type, Index); duplicate pairs make
            // ToDictionary throw ArgumentException. Points with no matching entry show an empty
            // raw function and name.
            Dictionary<(string Type, int Index), PointConfigMapEntry> map = PointConfigFunctionService.ReadPointMap(io.PointConfiguration)
                .ToDictionary(entry => (entry.Type, entry.Index));
            foreach (ProjectIoPointDefinition point in io.Points)
            {
                map.TryGetValue((point.Type, point.Index), out PointConfigMapEntry? raw);
                Points.Add(new(new(io.Id, point.Type, point.Index), $"{point.Type}-{point.Index}", raw?.RawFunction ?? string.Empty, raw?.RawName ?? string.Empty, point.UnitId, point.Role, point.ObservationWriterId, point.MaxObservationAgeSeconds));
            }
        }
        // The previously selected point is matched by reference, otherwise the first point is
        // selected.
        SelectedPoint = Points.FirstOrDefault(point => point.Reference == selected) ?? Points.FirstOrDefault();
    }

    private void RefreshChoices()
    {
        InputSources.Clear();
        FeedbackTargets.Clear();
        // The sources are fetched once and reused both for filtering and for the binding labels
        // below.
        var sources = Session.Sources();
        foreach (ScopedIoPointSource source in sources)
        {
            if (IsCompatiblePort(source, SelectedInput))
            {
                InputSources.Add(source);
            }
            // A feedback target must be an integration output and must be compatible with the
            // selected output port.
            if (source.Point.Access == SystemPointAccess.IntegrationOutput && IsCompatiblePort(source, SelectedOutput))
            {
                FeedbackTargets.Add(source);
            }
        }
        SelectedSource = null;
        SelectedFeedback = null;
        if (SelectedModule is not null)
        {
            // Each I/O-bound node becomes a line, "Feedback: " for output nodes and "Source: "
            // otherwise, showing the source display path or falling back to the node's system
            // point id.
            var bindingLines = SelectedModule.Graph.Nodes.Where(node => node.IoPoint is not null).Select(node => (node.Kind == VisualGraphNodeKind.Output ? "Feedback: " : "Source: ") + (sources.FirstOrDefault(source => source.Reference == node.IoPoint)?.DisplayPath ?? node.SystemPointId));
            Bindings = string.Join(Environment.NewLine, bindingLines);
            // Traces the current binding of the selected input: port, then the link into its node
            // and port, then the link's source node, then that node's I/O point. A missing step
            // leaves SelectedSource null.
            ProjectPlantModulePortDefinition? input = SelectedModule.Ports.FirstOrDefault(port => port.Name == SelectedInput?.Name && port.Direction == "Input");
            VisualGraphLink? link = SelectedModule.Graph.Links.FirstOrDefault(link => link.TargetNodeId == input?.NodeId && link.TargetPort == input.NodePort);
            ProjectIoPointReference? sourceReference = SelectedModule.Graph.Nodes.FirstOrDefault(node => node.Id == link?.SourceNodeId)?.IoPoint;
            SelectedSource = InputSources.FirstOrDefault(source => source.Reference == sourceReference);
        }
        else
        {
            Bindings = string.Empty;
        }
        // Prefers a feedback target owned by the selected module, otherwise the first compatible
        // one.
        SelectedFeedback = FeedbackTargets.FirstOrDefault(source => source.OwnerModuleId == SelectedModule?.InstanceId) ?? FeedbackTargets.FirstOrDefault();
    }
}
