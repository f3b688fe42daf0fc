/*
 * Maps a compressor type, register name and bit number to lockout metadata. The metadata says
 * whether that fault bit is itself a lockout, whether it feeds an accumulated count, and how it is
 * reset. TryGetMetadata does exact lookups and falls back to an empty non-lockout record.
 * GetMetadata filters the table by compressor type, and GetLockoutFaultKeys and GetBitTooltip
 * build on those two. The table is static and filled once, mostly through two helpers that supply
 * the per-type count and window values for accumulated entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteRex.Services {
    /// <summary>
    /// Accumulated entries set CountLimit, TimeWindowSeconds and AccumulatorKey; other kinds keep
    /// the defaults of 0, 0 and an empty string.
    /// </summary>
    public sealed record LockoutFaultMetadata(
        bool IsLockoutFault,
        LockoutTriggerKind TriggerKind,
        string ResetRequirement,
        string ConditionDescription,
        int CountLimit = 0,
        double TimeWindowSeconds = 0,
        string AccumulatorKey = "")
    {
        /// <summary>
        /// True for direct lockout bits and for any bit with a trigger kind, so accumulated
        /// entries, whose IsLockoutFault is false, still count as lockout related.
        /// </summary>
        public bool IsLockoutRelated => IsLockoutFault || TriggerKind != LockoutTriggerKind.None;
    }

    /// <summary>
    /// Being a record struct gives value equality, so two keys with the same register name and bit
    /// number compare equal in sets and dictionaries.
    /// </summary>
    public readonly record struct FaultBitKey(string RegisterName, int BitNumber);

    public static class FaultLockoutCatalog {
        /// <summary>
        /// Count limit given to every TT accumulated entry; VT entries pass their own limit
        /// instead.
        /// </summary>
        private const int TtDefaultCountLimit = 3;
        /// <summary>
        /// Window given to every TT accumulated entry, against 30 seconds for every VT accumulated
        /// entry.
        /// </summary>
        private const double TtDefaultWindowSeconds = 2000;
        private const double VtDefaultWindowSeconds = 30;

        private const string RegularResetRequirement = "Regular fault reset only. The fault can escalate to lockout if it repeats inside the configured window.";
        private const string PowerCycleResetRequirement = "Critical lockout fault. Regular fault reset will not clear it; use simulated power cycle / CIM reset.";

        /// <summary>
        /// Tuple keys use default equality, so their string parts match ordinally and
        /// case-sensitively. Indexer syntax means a repeated key would silently replace the earlier
        /// entry rather than throw.
        /// </summary>
        private static readonly Dictionary<(string CompressorType, string RegisterName, int BitNumber), LockoutFaultMetadata> Metadata =
            new()
            {
                [("TT", "FaultWord1", 0)] = TtAccumulated(
                    "High inverter temperature fault increments the TT lockout counter."),
                [("TT", "FaultWord1", 3)] = TtAccumulated(
                    "High discharge pressure fault increments the TT lockout counter."),
                [("TT", "FaultWord1", 4)] = TtAccumulated(
                    "Three-phase overcurrent fault increments the TT lockout counter."),
                [("TT", "FaultWord1", 10)] = TtAccumulated(
                    "High SCR temperature fault increments the TT lockout counter."),
                [("TT", "MotorFaults", 3)] = TtAccumulated(
                    "Motor overcurrent fault increments the TT lockout counter."),
                [("TT", "MotorFaults", 5)] = TtAccumulated(
                    "Rotor starting torque fault increments the TT lockout counter."),
                [("TT", "MotorFaults", 11)] = TtAccumulated(
                    "Low motor back EMF fault increments the TT lockout counter."),

                [("TT", "MotorFaults", 4)] = new LockoutFaultMetadata(
                    IsLockoutFault: true,
                    TriggerKind: LockoutTriggerKind.Instantaneous,
                    ResetRequirement: PowerCycleResetRequirement,
                    ConditionDescription: "Inverter error is an instantaneous TT lockout fault."),

                [("TT", "FaultWord1", 11)] = new LockoutFaultMetadata(
                    IsLockoutFault: true,
                    TriggerKind: LockoutTriggerKind.None,
                    ResetRequirement: PowerCycleResetRequirement,
                    ConditionDescription: "TT lockout indicator: 40026 bit 11. Requires power cycle to reset."),

                [("TT", "CompressorStatus", 5)] = new LockoutFaultMetadata(
                    IsLockoutFault: true,
                    TriggerKind: LockoutTriggerKind.None,
                    ResetRequirement: PowerCycleResetRequirement,
                    ConditionDescription: "TT status lockout indicator mirrors active critical lockout state."),

                [("VT", "VtTFault1", 0)] = VtAccumulated(
                    "VT motor winding temperature accumulated lockout trigger.", 3),
                [("VT", "VtTFault1", 1)] = VtAccumulated(
                    "VT input current accumulated lockout trigger.", 3),
                [("VT", "VtTFault1", 2)] = VtAccumulated(
                    "VT suction pressure accumulated lockout trigger.", 1),
                [("VT", "VtTFault1", 3)] = VtAccumulated(
                    "VT discharge pressure accumulated lockout trigger.", 3),
                [("VT", "VtBearingFault", 7)] = VtAccumulated(
                    "VT axial static load accumulated lockout trigger.", 3),
                [("VT", "VtBearingFault", 10)] = VtAccumulated(
                    "VT front radial static load X accumulated lockout trigger.", 3),
                [("VT", "VtBearingFault", 11)] = VtAccumulated(
                    "VT front radial static load Y accumulated lockout trigger.", 3),
                [("VT", "VtBearingFault", 14)] = VtAccumulated(
                    "VT rear radial static load X accumulated lockout trigger.", 3),
                [("VT", "VtBearingFault", 15)] = VtAccumulated(
                    "VT rear radial static load Y accumulated lockout trigger.", 3),

                [("VT", "VtTFault1", 6)] = new LockoutFaultMetadata(
                    IsLockoutFault: true,
                    TriggerKind: LockoutTriggerKind.Instantaneous,
                    ResetRequirement: PowerCycleResetRequirement,
                    ConditionDescription: "VT reverse rotation is an instantaneous lockout fault."),

                [("VT", "VtTFault1", 7)] = new LockoutFaultMetadata(
                    IsLockoutFault: true,
                    TriggerKind: LockoutTriggerKind.None,
                    ResetRequirement: PowerCycleResetRequirement,
                    ConditionDescription: "VT compressor lockout indicator: 46314 bit 7. Requires power cycle or CIM reset."),

                [("VT", "VtTFault3", 2)] = new LockoutFaultMetadata(
                    IsLockoutFault: true,
                    TriggerKind: LockoutTriggerKind.None,
                    ResetRequirement: PowerCycleResetRequirement,
                    ConditionDescription: "VT VFD lockout fault. Treat as critical; clear with simulated power cycle / CIM reset."),

                [("VT", "CompressorStatus", 5)] = new LockoutFaultMetadata(
                    IsLockoutFault: true,
                    TriggerKind: LockoutTriggerKind.None,
                    ResetRequirement: PowerCycleResetRequirement,
                    ConditionDescription: "VT status lockout indicator mirrors active critical lockout state.")
            };

        /// <summary>
        /// Matches all three parts exactly, so "tt" finds nothing. On a miss, the out value is a
        /// non-null record with IsLockoutFault false, TriggerKind None and empty strings, whose
        /// IsLockoutRelated is false, so callers can read it without a null check.
        /// </summary>
        public static bool TryGetMetadata(
            string compressorType,
            string registerName,
            int bitNumber,
            out LockoutFaultMetadata metadata)
        {
            if (Metadata.TryGetValue((compressorType, registerName, bitNumber), out var found)) {
                metadata = found;
                return true;
            }

            metadata = new LockoutFaultMetadata(
                IsLockoutFault: false,
                TriggerKind: LockoutTriggerKind.None,
                ResetRequirement: string.Empty,
                ConditionDescription: string.Empty);
            return false;
        }

        /// <summary>
        /// Unlike TryGetMetadata, this ignores case when comparing the compressor type, so "vt"
        /// returns the VT entries. An unknown type yields an empty sequence. The query is lazy and
        /// runs when enumerated.
        /// </summary>
        public static IEnumerable<(string RegisterName, int BitNumber, LockoutFaultMetadata Metadata)> GetMetadata(string compressorType) {
            return Metadata
                .Where(pair => string.Equals(pair.Key.CompressorType, compressorType, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (pair.Key.RegisterName, pair.Key.BitNumber, pair.Value));
        }

        /// <summary>
        /// Keeps only entries whose IsLockoutFault is true, so accumulated triggers are excluded.
        /// For "TT" this gives three keys (MotorFaults 4, FaultWord1 11, CompressorStatus 5) and
        /// for "VT" four. The result is copied into an array.
        /// </summary>
        public static IReadOnlyList<FaultBitKey> GetLockoutFaultKeys(string compressorType) {
            return GetMetadata(compressorType)
                .Where(item => item.Metadata.IsLockoutFault)
                .Select(item => new FaultBitKey(item.RegisterName, item.BitNumber))
                .ToArray();
        }

        /// <summary>
        /// Joins the description and reset requirement with one space. For an unknown key it
        /// returns an empty string, not the single space that joining the empty fallback's fields
        /// would give. The lookup is case-sensitive.
        /// </summary>
        public static string GetBitTooltip(string compressorType, string registerName, int bitNumber) {
            return TryGetMetadata(compressorType, registerName, bitNumber, out var metadata)
                ? metadata.ConditionDescription + " " + metadata.ResetRequirement
                : string.Empty;
        }

        /// <summary>
        /// Every TT accumulated entry gets the same AccumulatorKey text, a count limit of 3 and a
        /// 2000-second window; only the condition text differs.
        /// </summary>
        private static LockoutFaultMetadata TtAccumulated(string condition) {
            return new LockoutFaultMetadata(
                IsLockoutFault: false,
                TriggerKind: LockoutTriggerKind.Accumulated,
                ResetRequirement: RegularResetRequirement,
                ConditionDescription: condition,
                CountLimit: TtDefaultCountLimit,
                TimeWindowSeconds: TtDefaultWindowSeconds,
                AccumulatorKey: "TT default accumulated lockout slot");
        }

        /// <summary>
        /// Uses the condition text as AccumulatorKey, so each VT entry has its own key. The count
        /// limit is per entry; suction pressure passes 1, while the others pass 3.
        /// </summary>
        private static LockoutFaultMetadata VtAccumulated(string condition, int countLimit) {
            return new LockoutFaultMetadata(
                IsLockoutFault: false,
                TriggerKind: LockoutTriggerKind.Accumulated,
                ResetRequirement: RegularResetRequirement,
                ConditionDescription: condition,
                CountLimit: countLimit,
                TimeWindowSeconds: VtDefaultWindowSeconds,
                AccumulatorKey: condition);
        }
    }
}
