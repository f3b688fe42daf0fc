/*
 * Keeps a FaultManager's alarm and fault limits, factors and delays in step with the compressor's
 * shared registers, and records where each limit value came from. RefreshForCurrentConfiguration
 * chooses one of three paths: model profile defaults when the profile has any entries, the TT
 * default registry in TT mode, or else a plain publish of the current limits. Each setter updates
 * the FaultManager first, copies the value onto other limits bound to the same register offset,
 * records sources, and then publishes through the synchronization service. External register
 * writes go the other way: the synchronization service applies them and calls back here so their
 * source is recorded as an external Modbus write.
 */
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// 압축기 runtime에서 MODEL_LIMIT 한계값과 보호/경보 판정을 레지스터에 공개하는 서비스입니다.
    /// 공유 레지스터 동기화는 <see cref="CompressorLimitRegisterSynchronizationService"/>에 위임하고,
    /// TT 디폴트 프로파일 적용 및 한계 소스 추적은 이 클래스에서 담당합니다.
    /// </summary>
    public sealed class CompressorLimitRuntimeService
    {
        // ─── 레거시 TT 전용 임계값 레지스터 상수 ───────────────────────────────
        private const int TtSuctionPressureFactorOffset = 57;
        /// <summary>
        /// Both offsets are passed to SyncLimitsToRegisters on every publish, together with
        /// isTtMode, as the fixed register positions for the TT suction pressure factor and delay.
        /// </summary>
        private const int TtSuctionPressureDelayOffset = 58;

        /// <summary>
        /// 공유 레지스터 동기화 책임을 위임합니다.
        /// FaultManager → 레지스터 방향(SyncLimitsToRegisters)과
        /// 레지스터 → FaultManager 방향(ApplyExternalLimitUpdates) 모두 이 서비스가 처리합니다.
        /// </summary>
        private readonly CompressorLimitRegisterSynchronizationService _limitRegisterSynchronizationService = new();
        /// <summary>
        /// Keyed by the source record's key, with case-insensitive comparison so keys differing
        /// only in letter case hit the same entry. Entries are overwritten but never removed here,
        /// so a limit keeps its last entry after a configuration change until it is recorded again.
        /// </summary>
        private readonly Dictionary<string, CompressorRuntimeLimitSource> _activeLimitSources = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Exposes the live dictionary as a read-only view, so callers holding it see later
        /// updates.
        /// </summary>
        public IReadOnlyDictionary<string, CompressorRuntimeLimitSource> ActiveLimitSources => _activeLimitSources;

        // ─── 공개 API ───────────────────────────────────────────────────────────

        /// <summary>
        /// 모델 프로파일 또는 현재 압축기 구성(TT/일반)에 맞는 디폴트 한계값을 FaultManager와 레지스터에
        /// 한 번에 적용합니다.
        /// </summary>
        /// <param name="selectedModel">TT 레지스트리 조회에 사용하는 모델 문자열.</param>
        /// <param name="selectedRefrigerant">TT 레지스트리 조회에 사용하는 냉매 종류.</param>
        public void RefreshForCurrentConfiguration(
            FaultManager faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            CompressorRegisterRuntime registerRuntime,
            bool isTtMode,
            string selectedModel,
            RefrigerantProperties.RefrigerantType selectedRefrigerant,
            CompressorModelProfileResolution? modelProfileResolution = null,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput)
        {
            // Profile defaults are used only when at least one of the five default collections has
            // entries. A null resolution or null profile falls through to the TT or plain path by
            // way of the null-conditional access.
            if (modelProfileResolution?.Profile?.LimitDefaults is { } limitDefaults &&
                HasLimitDefaults(limitDefaults))
            {
                ApplyModelProfileLimitsAndPublish(
                    faultManager,
                    registerBindingRegistry,
                    registerRuntime,
                    isTtMode,
                    modelProfileResolution,
                    source);
                return;
            }

            // In TT mode with no usable profile, defaults come from the registry lookup by model
            // and refrigerant.
            if (isTtMode)
            {
                ApplyTtDefaultProfileAndPublish(
                    faultManager,
                    registerBindingRegistry,
                    registerRuntime,
                    selectedModel,
                    selectedRefrigerant,
                    source);
                return;
            }

            // Outside TT mode with no profile defaults, nothing is changed in the FaultManager;
            // its current values are only published.
            PublishLimitsToRegisters(
                faultManager,
                registerBindingRegistry,
                registerRuntime,
                isTtMode: false,
                source);
        }

        /// <summary>
        /// FaultManager 한계값을 레지스터에 결정론 방식으로 공개합니다.
        /// </summary>
        public void PublishLimitsToRegisters(
            FaultManager faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            CompressorRegisterRuntime registerRuntime,
            bool isTtMode,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput)
        {
            // With a null FaultManager nothing is published, and the setters that end by calling
            // this method silently skip publishing as well.
            if (faultManager == null)
            {
                return;
            }

            // 레거시 TT 임계값(흡입 압력 계수/지연 오프셋)은 고정 오프셋 경로로 전달.
            _limitRegisterSynchronizationService.SyncLimitsToRegisters(
                faultManager,
                registerBindingRegistry,
                registerRuntime,
                isTtMode,
                isTtMode,
                TtSuctionPressureFactorOffset,
                TtSuctionPressureDelayOffset,
                source);
        }

        // ─── 한계값 조정기 통합: FaultManager 갱신 + 레지스터 공개 원자적 처리 ──────────────

        /// <summary>
        /// Fault(보호) 한계값을 FaultManager에 갱신하고 레지스터에 즉시 공개합니다.
        /// 별도 레지스터 쓰기 단계 없이 MODEL_LIMIT 조정기의 단일 경로로 처리합니다.
        /// </summary>
        public void SetFaultLimitAndPublish(
            FaultManager faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            CompressorRegisterRuntime registerRuntime,
            bool isTtMode,
            string alertId,
            double value,
            CompressorRuntimeLimitSourceKind sourceKind = CompressorRuntimeLimitSourceKind.VisualizerOverride,
            string? sourcePath = null,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput)
        {
            // With a null FaultManager this update is skipped and mirroring returns an empty list,
            // but the source is still recorded under the compressor type "UNKNOWN".
            faultManager?.UpdateFaultLimit(alertId, value);
            // Other limits bound to the same register offset get the same value here, so every
            // limit sharing that register agrees before the publish step.
            var mirroredLimits = MirrorSharedRegisterLimits(
                faultManager,
                registerBindingRegistry,
                alertId,
                isAlarmLimit: false,
                value);
            // The edited limit and each mirrored limit are recorded with the same value, source
            // kind and path.
            RecordLimitSource(alertId, isAlarmLimit: false, value, faultManager?.CompressorType, sourceKind, sourcePath);
            foreach (var mirroredLimit in mirroredLimits)
            {
                RecordLimitSource(mirroredLimit.AlertId, mirroredLimit.IsAlarmLimit, value, faultManager?.CompressorType, sourceKind, sourcePath);
            }
            // Publishing comes last so the registers reflect the edited value and all mirrored
            // values together.
            PublishLimitsToRegisters(faultManager, registerBindingRegistry, registerRuntime, isTtMode, source);
        }

        /// <summary>
        /// Alarm(경보) 한계값을 FaultManager에 갱신하고 레지스터에 즉시 공개합니다.
        /// </summary>
        public void SetAlarmLimitAndPublish(
            FaultManager faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            CompressorRegisterRuntime registerRuntime,
            bool isTtMode,
            string alertId,
            double value,
            CompressorRuntimeLimitSourceKind sourceKind = CompressorRuntimeLimitSourceKind.VisualizerOverride,
            string? sourcePath = null,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput)
        {
            // Same order as SetFaultLimitAndPublish, but with isAlarmLimit true so the binding
            // lookup and mirroring start from the alarm-side register.
            faultManager?.UpdateAlarmLimit(alertId, value);
            var mirroredLimits = MirrorSharedRegisterLimits(
                faultManager,
                registerBindingRegistry,
                alertId,
                isAlarmLimit: true,
                value);
            RecordLimitSource(alertId, isAlarmLimit: true, value, faultManager?.CompressorType, sourceKind, sourcePath);
            foreach (var mirroredLimit in mirroredLimits)
            {
                RecordLimitSource(mirroredLimit.AlertId, mirroredLimit.IsAlarmLimit, value, faultManager?.CompressorType, sourceKind, sourcePath);
            }
            PublishLimitsToRegisters(faultManager, registerBindingRegistry, registerRuntime, isTtMode, source);
        }

        /// <summary>
        /// Copies every profile default into the FaultManager and publishes. Only faultManager is
        /// null-checked, so modelProfileResolution and its Profile must be non-null.
        /// </summary>
        public void ApplyModelProfileLimitsAndPublish(
            FaultManager faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            CompressorRegisterRuntime registerRuntime,
            bool isTtMode,
            CompressorModelProfileResolution modelProfileResolution,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput)
        {
            if (faultManager == null)
            {
                return;
            }

            var defaults = modelProfileResolution.Profile.LimitDefaults;
            // Computed once, so every limit from this profile shares one source kind and the
            // profile path.
            var sourceKind = ResolveProfileSourceKind(modelProfileResolution);
            // Alarm and fault limits get source records. The factors and delays below are applied
            // without any record in the source dictionary.
            foreach (var (alertId, value) in defaults.AlarmLimits)
            {
                faultManager.UpdateAlarmLimit(alertId, value);
                RecordLimitSource(alertId, isAlarmLimit: true, value, faultManager.CompressorType, sourceKind, modelProfileResolution.ProfilePath);
            }

            foreach (var (alertId, value) in defaults.FaultLimits)
            {
                faultManager.UpdateFaultLimit(alertId, value);
                RecordLimitSource(alertId, isAlarmLimit: false, value, faultManager.CompressorType, sourceKind, modelProfileResolution.ProfilePath);
            }

            foreach (var (alertId, value) in defaults.AlarmFaultFactors)
            {
                faultManager.UpdateAlarmFaultFactor(alertId, value);
            }

            foreach (var (alertId, value) in defaults.AlarmDelaysSeconds)
            {
                faultManager.UpdateAlarmDelay(alertId, value);
            }

            foreach (var (alertId, value) in defaults.FaultDelaysSeconds)
            {
                faultManager.UpdateFaultDelay(alertId, value);
            }

            // Publishes with the caller's isTtMode, whereas the TT default path always publishes
            // as TT.
            PublishLimitsToRegisters(faultManager, registerBindingRegistry, registerRuntime, isTtMode, source);
        }

        /// <summary>
        /// 모델/냉매에 맞는 TT 디폴트 한계 프로파일을 FaultManager에 적용하고 레지스터에 공개합니다.
        /// </summary>
        public void ApplyTtDefaultProfileAndPublish(
            FaultManager faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            CompressorRegisterRuntime registerRuntime,
            string selectedModel,
            RefrigerantProperties.RefrigerantType selectedRefrigerant,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput)
        {
            if (faultManager == null)
            {
                return;
            }

            // The registry lookup uses the model string and refrigerant type; this method does not
            // consult any model profile.
            var profile = TTDefaultLimitRegistry.Resolve(selectedModel, selectedRefrigerant);
            foreach (var (alertId, value) in profile.AlarmLimits)
            {
                faultManager.UpdateAlarmLimit(alertId, value);
                // Registry values are recorded as LegacyFallback, with no source path.
                RecordLimitSource(alertId, isAlarmLimit: true, value, faultManager.CompressorType, CompressorRuntimeLimitSourceKind.LegacyFallback);
            }

            foreach (var (alertId, value) in profile.FaultLimits)
            {
                faultManager.UpdateFaultLimit(alertId, value);
                RecordLimitSource(alertId, isAlarmLimit: false, value, faultManager.CompressorType, CompressorRuntimeLimitSourceKind.LegacyFallback);
            }

            foreach (var (alertId, value) in profile.AlarmFaultFactors)
            {
                faultManager.UpdateAlarmFaultFactor(alertId, value);
            }

            foreach (var (alertId, value) in profile.AlarmDelaysSeconds)
            {
                faultManager.UpdateAlarmDelay(alertId, value);
            }

            foreach (var (alertId, value) in profile.FaultDelaysSeconds)
            {
                faultManager.UpdateFaultDelay(alertId, value);
            }

            // isTtMode is forced true, so the TT offset path is used even when this method is
            // called directly.
            PublishLimitsToRegisters(faultManager, registerBindingRegistry, registerRuntime, isTtMode: true, source);
        }

        /// <summary>
        /// 외부 Modbus 클라이언트가 레지스터에 직접 쓴 한계값 변경을 FaultManager에 반영하고,
        /// 변경된 한계값의 소스를 외부 쓰기로 기록합니다.
        /// </summary>
        public void SyncExternalLimitUpdates(
            FaultManager faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            CompressorRegisterRuntime registerRuntime,
            IReadOnlyDictionary<int, ushort> registers,
            bool useStructuredTracking,
            Action<string, bool, double>? onLimitChangedExternally,
            RuntimePointSource source = RuntimePointSource.ExternalModbusWrite,
            IReadOnlySet<int>? externalWriteOffsets = null)
        {
            if (faultManager == null)
            {
                return;
            }

            // The wrapper records each externally changed limit as ExternalModbusWrite before
            // forwarding to the caller's callback. The source is therefore tracked even when
            // onLimitChangedExternally is null.
            _limitRegisterSynchronizationService.ApplyExternalLimitUpdates(
                faultManager,
                registerBindingRegistry,
                registerRuntime,
                registers,
                useStructuredTracking,
                (alertId, isAlarmLimit, value) =>
                {
                    RecordLimitSource(alertId, isAlarmLimit, value, faultManager.CompressorType, CompressorRuntimeLimitSourceKind.ExternalModbusWrite);
                    onLimitChangedExternally?.Invoke(alertId, isAlarmLimit, value);
                },
                source,
                externalWriteOffsets);
        }

        /// <summary>
        /// On a miss this returns false and source is null. Limits recorded with a blank compressor
        /// type are stored under "UNKNOWN", so that string is needed to find them.
        /// </summary>
        public bool TryGetLimitSource(string compressorType, string alertId, bool isAlarmLimit, out CompressorRuntimeLimitSource source)
        {
            return _activeLimitSources.TryGetValue(
                CompressorRuntimeLimitSource.CreateKey(compressorType, alertId, isAlarmLimit),
                out source!);
        }

        /// <summary>
        /// A single entry in any collection counts. For example, a profile with only one fault
        /// delay makes the profile path win, and TT registry defaults are then not applied at all.
        /// </summary>
        private static bool HasLimitDefaults(CompressorProfileLimitDefaults defaults)
        {
            return defaults.AlarmLimits.Count > 0
                || defaults.FaultLimits.Count > 0
                || defaults.AlarmFaultFactors.Count > 0
                || defaults.AlarmDelaysSeconds.Count > 0
                || defaults.FaultDelaysSeconds.Count > 0;
        }

        /// <summary>
        /// A fallback resolution maps to LegacyFallback. Otherwise a non-blank commissioning record
        /// maps to CommissionedSetting, and a blank or whitespace-only record maps to ModelProfile.
        /// </summary>
        private static CompressorRuntimeLimitSourceKind ResolveProfileSourceKind(CompressorModelProfileResolution resolution)
        {
            if (resolution.IsFallback)
            {
                return CompressorRuntimeLimitSourceKind.LegacyFallback;
            }

            return string.IsNullOrWhiteSpace(resolution.Profile.Source.CommissioningRecord)
                ? CompressorRuntimeLimitSourceKind.ModelProfile
                : CompressorRuntimeLimitSourceKind.CommissionedSetting;
        }

        private void RecordLimitSource(
            string alertId,
            bool isAlarmLimit,
            double value,
            string? compressorType,
            CompressorRuntimeLimitSourceKind sourceKind,
            string? sourcePath = null)
        {
            // Null, empty or whitespace compressor types are normalized to "UNKNOWN", and the
            // timestamp is taken in UTC at recording time.
            var source = new CompressorRuntimeLimitSource(
                string.IsNullOrWhiteSpace(compressorType) ? "UNKNOWN" : compressorType,
                alertId,
                isAlarmLimit,
                value,
                sourceKind,
                sourcePath,
                UpdatedAtUtc: DateTime.UtcNow);
            // The revision is bumped only for a new key or a changed value, compared as exact
            // doubles. Re-recording 12.5 as 12.5 from a different source kind does not bump it,
            // but the entry below is still replaced, updating kind, path and timestamp.
            if (!_activeLimitSources.TryGetValue(source.Key, out var current) || current.Value != value)
            {
                PreparedSystemRevision.Changed();
            }
            _activeLimitSources[source.Key] = source;
        }

        /// <summary>
        /// Returns the limits that share the edited limit's register offset and have been set to
        /// the same value. The caller records their sources.
        /// </summary>
        private static IReadOnlyList<(string AlertId, bool IsAlarmLimit)> MirrorSharedRegisterLimits(
            FaultManager? faultManager,
            RegisterBindingRegistry registerBindingRegistry,
            string alertId,
            bool isAlarmLimit,
            double value)
        {
            if (faultManager == null)
            {
                return Array.Empty<(string AlertId, bool IsAlarmLimit)>();
            }

            // Materialized once so the same bindings serve both the lookup of the edited binding
            // and the search for its neighbours.
            var bindings = registerBindingRegistry
                .GetLimitRegisterBindings(faultManager.GetAllFaultDefinitions())
                .ToArray();
            // Only the first binding matching alert ID and alarm/fault side supplies the register
            // offset.
            var updatedBinding = bindings.FirstOrDefault(binding =>
                binding.Definition.AlertId == alertId &&
                binding.IsAlarmLimit == isAlarmLimit);

            // When no binding matches, the default element has a null Definition. The limit has no
            // register, so nothing is mirrored.
            if (updatedBinding.Definition == null)
            {
                return Array.Empty<(string AlertId, bool IsAlarmLimit)>();
            }

            var mirrored = new List<(string AlertId, bool IsAlarmLimit)>();
            // Example: if fault limit A and alarm limit B both bind offset 40, setting A's fault
            // limit to 12.5 also sets B's alarm limit to 12.5 and returns [(B, true)]. The edited
            // binding itself is excluded.
            foreach (var mirroredBinding in bindings.Where(binding =>
                binding.RegisterOffset == updatedBinding.RegisterOffset &&
                !(binding.Definition.AlertId == alertId && binding.IsAlarmLimit == isAlarmLimit)))
            {
                // Each mirrored binding is updated on its own side, alarm or fault, which can
                // differ from the side that was edited.
                if (mirroredBinding.IsAlarmLimit)
                {
                    faultManager.UpdateAlarmLimit(mirroredBinding.Definition.AlertId, value);
                }
                else
                {
                    faultManager.UpdateFaultLimit(mirroredBinding.Definition.AlertId, value);
                }

                mirrored.Add((mirroredBinding.Definition.AlertId, mirroredBinding.IsAlarmLimit));
            }

            // Holds only the mirrored limits, never the edited one, and is empty when no other
            // binding shares the offset.
            return mirrored;
        }
    }
}
