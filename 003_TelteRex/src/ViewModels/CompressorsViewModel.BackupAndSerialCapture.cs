/*
 * Provides the compressor view's commands for managing behavior data and for recording serial
 * traffic. Backup gathers every file under the BehaviorModels folder of ConfigPaths.Dir, plus any
 * canonical trained-table files that exist. It zips them with a JSON manifest, named after a
 * resolved compressor identity. Restore either extracts a zip, accepting only entries inside
 * BehaviorModels or named as a top-level canonical table and refusing paths that leave the
 * configuration folder, or copies a legacy file over the selected type's output path. Serial
 * capture keeps the active session in _recording; a background observer clears it when the session
 * ends and records _lastCapturePath, which enables CSV export.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;
using TelteRex.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using System.IO;
using System.Windows;

namespace TelteRex.ViewModels
{
    public partial class CompressorsViewModel
    {
        /// <summary>
        /// The command's enabled state comes from CanRunBehaviorEngineeringAction; the license
        /// check below is a separate run-time guard that explains the refusal in a dialog.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRunBehaviorEngineeringAction))]
        private void ClearTrainingData()
        {
            if (!RequireEngineeringTuningAccess("Clear behavior data"))
            {
                return;
            }

            try
            {
                // Only the output file for the currently selected training type is removed; the
                // BehaviorModels folder and the other type's table are left alone.
                string path = TrainStateTables.GetOutputPath(SelectedTrainingType);
                if (File.Exists(path))
                {
                    var result = MessageBox.Show(
                        $"Are you sure you want to delete the {SelectedTrainingType} behavior model data?\nThis action cannot be undone.",
                        "Clear Behavior Data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        File.Delete(path);
                        // Status is refreshed after the delete so the view no longer reports data
                        // for this type.
                        RefreshTrainingStatus();
                        MessageBox.Show($"{SelectedTrainingType} behavior data cleared successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    MessageBox.Show($"No {SelectedTrainingType} behavior data file found.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure, from resolving the path or from the delete, is shown in a dialog
                // instead of escaping the command.
                MessageBox.Show($"Error clearing behavior data:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Backup has no CanExecute and no license check. The command parameter may be null or
        /// carry unknown fields, and ResolveBackupIdentity then substitutes one.
        /// </summary>
        [RelayCommand]
        private void BackupTrainingData(CompressorBehaviorIdentity selectedIdentity)
        {
            try
            {
                // The empty check runs before the save dialog, so the user is never asked for a
                // path when nothing would be written.
                var behaviorFiles = GetBehaviorDataBackupFiles();
                if (behaviorFiles.Count == 0)
                {
                    MessageBox.Show("No behavior data was found to back up.\nBuild or import a behavior model first.", "Backup - No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The resolved identity feeds both the suggested file name and the manifest
                // fields, and it can be null when no compressor has a known type and model.
                var backupIdentity = ResolveBackupIdentity(selectedIdentity);
                var dlg = new SaveFileDialog
                {
                    Title = "Backup Behavior Data Package",
                    FileName = BuildBehaviorBackupFileName(backupIdentity),
                    DefaultExt = ".zip",
                    Filter = "Behavior data backup (*.zip)|*.zip|All files (*.*)|*.*",
                    AddExtension = true
                };

                // ShowDialog returns a nullable bool; both false and null mean cancel, and nothing
                // is written.
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                CreateBehaviorDataBackupPackage(dlg.FileName, behaviorFiles, backupIdentity);
                // The reported count is behaviorFiles.Count, so the manifest entry inside the zip
                // is not included.
                MessageBox.Show(
                    $"Behavior data backed up successfully.\n\n" +
                    $"Included {behaviorFiles.Count} file(s) from BehaviorModels and legacy fallback tables.\n\n" +
                    $"Saved to:\n{dlg.FileName}",
                    "Backup Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error backing up behavior data:\n\n{ex.Message}", "Backup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanRunBehaviorEngineeringAction))]
        private void RestoreTrainingData()
        {
            // This is the same run-time license gate as in ClearTrainingData, applied before any
            // dialog opens.
            if (!RequireEngineeringTuningAccess("Restore behavior data"))
            {
                return;
            }

            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Restore Behavior Data",
                    DefaultExt = ".zip",
                    Filter = "Behavior data backup (*.zip)|*.zip|Legacy JSON backup (*.json)|*.json|All files (*.*)|*.*"
                };

                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                // The extension alone picks the format. A .zip is treated as a package, and any
                // other file, including one chosen under All files, is copied unchanged as the
                // legacy table for the selected type.
                if (IsZipFilePath(dlg.FileName))
                {
                    var packageResult = MessageBox.Show(
                        $"Restore behavior data package from:\n{dlg.FileName}\n\nThis will overwrite matching files under the Configuration behavior-data folders.\nContinue?",
                        "Restore Behavior Data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (packageResult != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // Throws InvalidDataException when no entry qualifies, which reaches the catch
                    // below and skips RefreshTrainingStatus. Entries extracted before a later
                    // failure stay on disk.
                    int restoredCount = RestoreBehaviorDataPackage(dlg.FileName);
                    RefreshTrainingStatus();
                    MessageBox.Show(
                        $"Behavior data package restored successfully.\n\n" +
                        $"Restored {restoredCount} file(s) from:\n{dlg.FileName}",
                        "Restore Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    // Returning here keeps the legacy copy path from also running for a zip.
                    return;
                }

                string destPath = TrainStateTables.GetOutputPath(SelectedTrainingType);
                var result = MessageBox.Show(
                    $"Restore legacy {SelectedTrainingType} behavior data from:\n{dlg.FileName}\n\n" +
                    $"This will overwrite:\n{destPath}\n\nContinue?",
                    "Restore Behavior Data",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // Creating the destination folder first lets File.Copy succeed when the
                // configuration subfolder does not yet exist; GetDirectoryName yields null only
                // for a root path.
                string destDir = Path.GetDirectoryName(destPath);
                if (destDir != null)
                {
                    Directory.CreateDirectory(destDir);
                }

                File.Copy(dlg.FileName, destPath, overwrite: true);
                RefreshTrainingStatus();
                MessageBox.Show(
                    $"{SelectedTrainingType} legacy behavior data restored successfully.\n\nRestored from:\n{dlg.FileName}",
                    "Restore Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error restoring behavior data:\n\n{ex.Message}", "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Wraps the property in a method so the RelayCommand CanExecute attribute can refer to it
        /// by name.
        /// </summary>
        private bool CanRunBehaviorEngineeringAction() => CanRunBehaviorEngineeringActions;

        /// <summary>
        /// Returns true without any UI when licensed. Otherwise it names the action in an
        /// information dialog and returns false so the caller stops.
        /// </summary>
        private bool RequireEngineeringTuningAccess(string actionName)
        {
            if (HasEngineeringTuningAccess)
            {
                return true;
            }

            MessageBox.Show(
                $"{actionName} requires the Engineering Tuning license feature.",
                "Engineering Tuning Required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Commands re-query CanExecute only when notified, so this must run after anything that
        /// changes CanRunBehaviorEngineeringActions. BackupTrainingDataCommand is absent because it
        /// has no CanExecute.
        /// </summary>
        private void NotifyBehaviorEngineeringCommandStateChanged()
        {
            TrainSimulationTablesCommand.NotifyCanExecuteChanged();
            TrainAllTypesCommand.NotifyCanExecuteChanged();
            ClearTrainingDataCommand.NotifyCanExecuteChanged();
            RestoreTrainingDataCommand.NotifyCanExecuteChanged();
        }

        private IReadOnlyList<string> GetBehaviorDataBackupFiles()
        {
            // An ordinal case-insensitive SortedSet keeps a path found by both loops only once and
            // returns the list in alphabetical order.
            var files = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            string behaviorModelsRoot = Path.Combine(ConfigPaths.Dir, BehaviorModelsDirectoryName);
            if (Directory.Exists(behaviorModelsRoot))
            {
                // Takes the whole subtree recursively, with files of every type and at any depth.
                foreach (string file in Directory.EnumerateFiles(behaviorModelsRoot, "*", SearchOption.AllDirectories))
                {
                    files.Add(file);
                }
            }

            // Canonical top-level tables are added only if they exist, so a missing one is skipped
            // silently.
            foreach (string fileName in CanonicalTrainedTableFileNames)
            {
                string path = ConfigPaths.Get(fileName);
                if (File.Exists(path))
                {
                    files.Add(path);
                }
            }

            return files.ToList();
        }

        private void CreateBehaviorDataBackupPackage(
            string packagePath,
            IReadOnlyList<string> files,
            CompressorBehaviorIdentity? selectedIdentity)
        {
            // ZipFile.Open in Create mode throws if the file already exists, so the folder is
            // created and any existing package is deleted first, which turns a save over an
            // existing file into an overwrite.
            string packageDir = Path.GetDirectoryName(packagePath);
            if (!string.IsNullOrWhiteSpace(packageDir))
            {
                Directory.CreateDirectory(packageDir);
            }

            if (File.Exists(packagePath))
            {
                File.Delete(packagePath);
            }

            // Manifest names are relative to ConfigPaths.Dir with forward slashes. For example,
            // Dir\BehaviorModels\TT\a.json becomes BehaviorModels/TT/a.json, the same name used
            // for the entry below.
            var archivePaths = files
                .Select(ToConfigRelativeArchivePath)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            using var archive = System.IO.Compression.ZipFile.Open(packagePath, System.IO.Compression.ZipArchiveMode.Create);
            // The manifest records format version 1.0, the local time with its offset, the
            // normalized type, and the identity key and display name. When no identity was
            // resolved, both are empty strings.
            var manifest = new BehaviorDataBackupManifest(
                "1.0",
                DateTimeOffset.Now,
                NormalizeTrainingType(SelectedTrainingType),
                selectedIdentity?.BehaviorKey ?? string.Empty,
                selectedIdentity?.DisplayName ?? string.Empty,
                archivePaths);

            // The manifest entry's name is the one RestoreBehaviorDataPackage compares against, so
            // a restore skips it.
            var manifestEntry = archive.CreateEntry(BehaviorBackupManifestFileName, System.IO.Compression.CompressionLevel.Optimal);
            using (var stream = manifestEntry.Open())
            {
                System.Text.Json.JsonSerializer.Serialize(
                    stream,
                    manifest,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }

            foreach (string file in files)
            {
                string archivePath = ToConfigRelativeArchivePath(file);
                // Each file is stored under the same relative path computed for the manifest, so
                // the manifest list matches the entries.
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(
                    archive,
                    file,
                    archivePath,
                    System.IO.Compression.CompressionLevel.Optimal);
            }
        }

        /// <summary>
        /// Returns the number of files extracted, counting only entries that pass both path checks.
        /// </summary>
        private static int RestoreBehaviorDataPackage(string packagePath)
        {
            int restoredCount = 0;

            using var archive = System.IO.Compression.ZipFile.OpenRead(packagePath);
            foreach (var entry in archive.Entries)
            {
                // Entries with an empty Name are directory entries, whose FullName ends in a
                // slash, and they have nothing to extract.
                if (string.IsNullOrWhiteSpace(entry.Name))
                {
                    continue;
                }

                // Backslashes are normalized so the manifest comparison and the segment filter
                // work whichever separator the package used.
                string archivePath = entry.FullName.Replace('\\', '/');
                if (string.Equals(archivePath, BehaviorBackupManifestFileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!IsRestorableBehaviorBackupEntry(archivePath))
                {
                    continue;
                }

                // Resolves and checks the full path. If it throws, the loop ends and the files
                // already extracted stay in place.
                string destination = GetSafeConfigDestinationPath(archivePath);
                string destinationDir = Path.GetDirectoryName(destination);
                if (!string.IsNullOrWhiteSpace(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                // Matching files are overwritten. Files in the configuration folder that are
                // absent from the package are left untouched.
                System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, destination, overwrite: true);
                restoredCount++;
            }

            // A package with no qualifying entries is an error, not a silent zero-file restore.
            if (restoredCount == 0)
            {
                throw new InvalidDataException("The selected package did not contain BehaviorModels files or canonical TrainedStateTables files.");
            }

            return restoredCount;
        }

        /// <summary>
        /// The fallback order is the passed identity if its type and model are known, then the
        /// first compressor with a known identity of the normalized selected type, then the first
        /// known identity of any type, and otherwise null.
        /// </summary>
        private CompressorBehaviorIdentity ResolveBackupIdentity(CompressorBehaviorIdentity selectedIdentity)
        {
            if (IsKnownIdentity(selectedIdentity))
            {
                return selectedIdentity;
            }

            string selectedType = NormalizeTrainingType(SelectedTrainingType);
            // For example, with the selected type "vt" normalized to "VT" and compressors holding
            // known TT and VT identities in that order, the VT one is returned.
            return Compressors.Select(compressor => compressor.BehaviorIdentity)
                              .FirstOrDefault(identity => IsKnownIdentity(identity)
                                                          && string.Equals(identity.CompressorType, selectedType, StringComparison.OrdinalIgnoreCase))
                   ?? Compressors.Select(compressor => compressor.BehaviorIdentity).FirstOrDefault(IsKnownIdentity);
        }

        private string BuildBehaviorBackupFileName(CompressorBehaviorIdentity? selectedIdentity)
        {
            // With type TT, model "M 12", refrigerant R410A and LowLift, this gives
            // BehaviorData_TT_M_12_R410A_LowLift_<yyyyMMdd>_<HHmm>.zip.
            string identityToken = BuildBehaviorIdentityFileToken(selectedIdentity, NormalizeTrainingType(SelectedTrainingType));
            return $"BehaviorData_{identityToken}_{DateTime.Now:yyyyMMdd_HHmm}.zip";
        }

        /// <summary>
        /// The identity may be null, so every access is null-conditional. The fallback to
        /// BehaviorModelsDirectoryName applies only when fallbackType is also unknown.
        /// </summary>
        private static string BuildBehaviorIdentityFileToken(CompressorBehaviorIdentity identity, string fallbackType)
        {
            var parts = new List<string>();
            if (HasKnownToken(identity?.CompressorType))
            {
                parts.Add(identity!.CompressorType!);
            }
            else if (HasKnownToken(fallbackType))
            {
                parts.Add(fallbackType);
            }

            if (HasKnownToken(identity?.Model))
            {
                parts.Add(identity!.Model!);
            }

            if (HasKnownToken(identity?.Refrigerant))
            {
                parts.Add(identity!.Refrigerant!);
            }

            // Only the Standard and LowLift values add a part; any other lift mode adds nothing.
            if (identity?.LiftMode is CompressorLiftMode.Standard or CompressorLiftMode.LowLift)
            {
                parts.Add(identity.LiftMode == CompressorLiftMode.LowLift ? "LowLift" : "Standard");
            }

            if (parts.Count == 0)
            {
                parts.Add(BehaviorModelsDirectoryName);
            }

            // A part that sanitizes to nothing, such as one made only of invalid characters, is
            // dropped so no doubled underscore appears.
            return string.Join("_", parts.Select(SanitizeBackupToken).Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        private static string ToConfigRelativeArchivePath(string path)
        {
            // Paths are made relative to ConfigPaths.Dir, with backslashes turned into forward
            // slashes to use zip-style separators.
            return Path.GetRelativePath(ConfigPaths.Dir, path).Replace('\\', '/');
        }

        private static bool IsZipFilePath(string path)
        {
            return string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRestorableBehaviorBackupEntry(string archivePath)
        {
            // Trimmed, non-empty segments are used, so any ".." segment, even one with surrounding
            // spaces, rejects the entry.
            string[] parts = archivePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0 || parts.Any(part => part == ".."))
            {
                return false;
            }

            // Anything under BehaviorModels at any depth is accepted. Otherwise only a single
            // top-level segment that matches a canonical table name passes, so Other/x.json is
            // rejected.
            if (string.Equals(parts[0], BehaviorModelsDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return parts.Length == 1 && CanonicalTrainedTableFileNames.Contains(parts[0], StringComparer.OrdinalIgnoreCase);
        }

        private static string GetSafeConfigDestinationPath(string archivePath)
        {
            string relativePath = archivePath.Replace('/', Path.DirectorySeparatorChar);
            string configRoot = Path.GetFullPath(ConfigPaths.Dir);
            // GetFullPath collapses the combined path, and the prefix check catches escapes that
            // the segment filter would not, such as a rooted entry, which Path.Combine returns
            // unchanged.
            string destination = Path.GetFullPath(Path.Combine(configRoot, relativePath));
            // The trailing separator keeps a sibling folder from passing: C:\Config2\x does not
            // start with C:\Config\.
            string rootWithSeparator = EnsureTrailingDirectorySeparator(configRoot);

            if (!destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Backup entry escapes the Configuration folder: {archivePath}");
            }

            return destination;
        }

        private static string EnsureTrailingDirectorySeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
                ? path
                : $"{path}{Path.DirectorySeparatorChar}";
        }

        /// <summary>
        /// Type and model must be known; refrigerant and lift mode are optional.
        /// </summary>
        private static bool IsKnownIdentity(CompressorBehaviorIdentity identity)
        {
            return identity != null
                   && HasKnownToken(identity.CompressorType)
                   && HasKnownToken(identity.Model);
        }

        private static bool HasKnownToken(string? value)
        {
            // The literal UNKNOWN, in any case, counts the same as a blank value.
            return !string.IsNullOrWhiteSpace(value)
                   && !string.Equals(value, "UNKNOWN", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeTrainingType(string compressorType)
        {
            // Any value other than VT, ignoring case, becomes TT, and that includes null and
            // empty.
            return string.Equals(compressorType, "VT", StringComparison.OrdinalIgnoreCase) ? "VT" : "TT";
        }

        private static string SanitizeBackupToken(string value)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Whitespace and invalid file-name characters become underscores, runs of underscores
            // collapse, and the ends are trimmed. On Windows, " R 410/A " becomes R_410_A.
            string sanitized = new string(value.Trim()
                .Select(ch => char.IsWhiteSpace(ch) || invalidChars.Contains(ch) ? '_' : ch)
                .ToArray());

            while (sanitized.Contains("__", StringComparison.Ordinal))
            {
                sanitized = sanitized.Replace("__", "_", StringComparison.Ordinal);
            }

            return sanitized.Trim('_');
        }


        /// <summary>
        /// Reads an optional JSON file. If the file is missing, the settings stay unchanged, but
        /// RefreshTrainingStatus still runs.
        /// </summary>
        private void LoadStateBasedSimulationEnabled()
        {
            try
            {
                string configPath = ConfigPaths.Get("StateBasedSimulationConfig.json");
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
                    if (doc.TryGetProperty("stateBasedSimulation", out var state) &&
                        state.TryGetProperty("enabled", out var enabledEl))
                    {
                        // GetBoolean throws on a non-boolean value, which skips the mode lookup
                        // and RefreshTrainingStatus, and the error is only logged.
                        StateBasedSimulationEnabled = enabledEl.GetBoolean();
                    }

                    if (doc.TryGetProperty("simulationMode", out var modeEl))
                    {
                        string? txt = modeEl.GetString();
                        // Only "state-based" or "stateBased" select StateBased; any other string,
                        // or a JSON null, selects Off.
                        SelectedSimulationModeType = (txt == "state-based" || txt == "stateBased")
                            ? SimulationModeType.StateBased
                            : SimulationModeType.Off;
                    }
                    else if (StateBasedSimulationEnabled)
                    {
                        SelectedSimulationModeType = SimulationModeType.StateBased;
                    }
                }

                RefreshTrainingStatus();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CompressorsViewModel] Error loading state-based simulation config: {ex.Message}");
            }
        }

        private static string GetResourceString(string key, string fallback)
            => LocalizationResourceHelper.GetString(key, fallback);

        private static string GetResourceFormat(string key, string fallbackFormat, params object[] args)
            => LocalizationResourceHelper.Format(key, fallbackFormat, args);


        public string SerialCaptureStatus
        {
            get
            {
                // The key, fallback and arguments are stored, not the text, and are formatted on
                // every read. A null tuple means no status and yields an empty string.
                var message = _captureMessage;
                return message == null ? string.Empty
                    : GetResourceFormat(message.Value.Key, message.Value.Fallback, message.Value.Args);
            }
        }
        private void SetCaptureStatus(string key, string fallback, params object[] args)
        {
            // Assigning the tuple alone does not update bindings, because the property is
            // computed, so the change is raised by hand.
            _captureMessage = (key, fallback, args);
            OnPropertyChanged(nameof(SerialCaptureStatus));
        }
        /// <summary>
        /// The fast serial port can be chosen only while the server is fully stopped.
        /// </summary>
        public bool CanSelectFastSerial => !IsServerRunning && !IsServerStopping;
        /// <summary>
        /// Start needs a running server that is not stopping, an active fast RTU port, and no
        /// recording already in progress.
        /// </summary>
        private bool CanStartSerialCapture() => IsServerRunning && !IsServerStopping
            && _modbusService.ActiveFastRtuPort != null && _recording == null;
        private bool CanStopSerialCapture() => _recording != null;
        [RelayCommand(CanExecute = nameof(CanStartSerialCapture))]
        private async Task StartSerialCaptureAsync()
        {
            // The port is read again because it may have changed between the CanExecute check and
            // this run.
            var port = _modbusService.ActiveFastRtuPort;
            if (port == null) return;
            var dialog = new SaveFileDialog
            {
                Title = GetResourceString("SerialCapture_Start", "Start capture"),
                FileName = $"{port.PortName}-{DateTime.Now:yyyyMMdd-HHmmss}.spcap",
                DefaultExt = ".spcap",
                Filter = GetResourceString("SerialCapture_FileFilter", "Serial capture files (*.spcap)|*.spcap")
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                var session = await port.StartCaptureAsync(dialog.FileName);
                _recording = session;
                // Clearing the last capture path disables export while a new recording runs, so
                // export only ever targets a finished capture.
                _lastCapturePath = null;
                SetCaptureStatus("SerialCapture_Recording", "Recording to {0}", dialog.FileName);
                UpdateCaptureCommands();
                // The observer runs without being awaited and handles its own exceptions; it alone
                // clears _recording when the session ends.
                _ = ObserveCaptureAsync(session, dialog.FileName);
            }
            catch (Exception ex)
            {
                // If starting fails, _recording stays unset and the command states are not
                // changed.
                SetCaptureStatus("SerialCapture_Error", "Capture failed: {0}", ex.Message);
            }
        }
        [RelayCommand(CanExecute = nameof(CanStopSerialCapture))]
        private async Task StopSerialCaptureAsync()
        {
            // Stop only disposes the session. Clearing _recording and refreshing the commands is
            // left to ObserveCaptureAsync.
            var session = _recording;
            if (session == null) return;
            try { await session.DisposeAsync(); }
            catch (Exception ex) { SetCaptureStatus("SerialCapture_Error", "Capture failed: {0}", ex.Message); }
        }
        private async Task ObserveCaptureAsync(FastModbusRtuSerialPort.Recording session, string path)
        {
            try
            {
                // The finally block disposes the session even when the writer faulted, before the
                // outcome is reported.
                try { await session.WriterCompletion; }
                finally { await session.DisposeAsync(); }
                // Results are applied only while this session is still the one stored in
                // _recording; otherwise the method returns without touching the status or the
                // commands.
                if (!ReferenceEquals(_recording, session)) return;
                _lastCapturePath = path;
                SetCaptureStatus("SerialCapture_Saved", "Saved {0}. Dropped records: {1}.", path, session.Dropped);
            }
            catch (Exception ex)
            {
                if (!ReferenceEquals(_recording, session)) return;
                SetCaptureStatus("SerialCapture_Error", "Capture failed: {0}", ex.Message);
            }
            // This is reached after either success or failure of the current session. Clearing
            // _recording re-enables Start, and Export becomes available when a path was saved.
            _recording = null;
            UpdateCaptureCommands();
        }
        private void UpdateCaptureCommands()
        {
            StartSerialCaptureCommand.NotifyCanExecuteChanged();
            StopSerialCaptureCommand.NotifyCanExecuteChanged();
            ExportSerialCaptureCommand.NotifyCanExecuteChanged();
        }
        private bool CanExportSerialCapture() => _lastCapturePath != null;
        [RelayCommand(CanExecute = nameof(CanExportSerialCapture))]
        private async Task ExportSerialCaptureAsync()
        {
            // The source is captured so the report and the later status check refer to the same
            // capture, even if another capture starts meanwhile.
            string? source = _lastCapturePath;
            if (source == null) return;
            var dialog = new SaveFileDialog
            {
                Title = GetResourceString("SerialCapture_Report", "Export register report"),
                DefaultExt = ".csv",
                Filter = GetResourceString("SerialCapture_ReportFilter", "Register report (*.csv)|*.csv"),
                InitialDirectory = Path.GetDirectoryName(source),
                FileName = Path.GetFileNameWithoutExtension(source) + ".csv"
            };
            if (dialog.ShowDialog() != true) return;
            string target = dialog.FileName;
            try
            {
                // Task.Run keeps the CSV generation off the UI thread while the command awaits it.
                await Task.Run(() => SerialPorts.Capture.CompressorRegisterReport.SaveCsv(source, target, null));
                // The status is updated only if no newer capture has replaced _lastCapturePath, so
                // a recording started meanwhile keeps its own message.
                if (_lastCapturePath == source) SetCaptureStatus("SerialCapture_Exported", "Register report saved to {0}", target);
            }
            catch (Exception ex)
            {
                if (_lastCapturePath == source) SetCaptureStatus("SerialCapture_ExportError", "Report export failed: {0}", ex.Message);
            }
        }
    }
}
