/*
 * Tracks which owners claim which of the 16 bits of each register target, and decides per bit
 * which claim wins: the highest priority first, then the earliest activation sequence. Activate
 * and TryAuthorizeWrite both store claims through ActivateCore, which rejects overlaps between
 * different owners at equal priority. TryAuthorizeWrite then checks every requested bit with
 * TryResolveMaskCore and undoes any claim it created or widened if a bit is lost. Each public
 * method that touches state takes one lock, so the claim lists, the sequence counter and the
 * diagnostic queue change together. Rejections are kept as diagnostics, and only the newest 256
 * are retained.
 */
using TelteRex.Models;
using System.Collections.ObjectModel;

namespace TelteRex.Services;

/// <summary>
/// Central authority for semantic output ownership. It is independent from WPF and any
/// transport or scenario-specific code; callers supply explicit owner identity.
/// </summary>
public sealed class OutputOwnershipRegistry
{
    /// <summary>
    /// Guards _claims, _diagnostics and _activationSequence; the private helpers assume the caller
    /// already holds it.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Per target there is at most one claim per owner id, because ActivateCore replaces an
    /// existing entry matched by ordinal id; list order carries no meaning.
    /// </summary>
    private readonly Dictionary<RegisterTarget, List<ActiveClaim>> _claims = [];
    private readonly Queue<OutputOwnershipDiagnostic> _diagnostics = [];
    /// <summary>
    /// Incremented before each claim is stored, so the first claim gets 1; re-activating an owner
    /// gives it a new, later number.
    /// </summary>
    private long _activationSequence;
    /// <summary>
    /// AddDiagnostic drops the oldest entries once this many are queued.
    /// </summary>
    private const int DiagnosticCapacity = 256;

    public bool Activate(
        RegisterTarget target,
        OutputOwner owner,
        out OutputOwnershipDiagnostic? diagnostic)
    {
        // unchecked((ushort)~0) is 0xFFFF, which asks for all 16 bits.
        return Activate(target, owner, unchecked((ushort)~0), out diagnostic);
    }

    /// <summary>
    /// Marks the claim as explicit and replaces the owner's whole mask instead of merging it: an
    /// owner holding 0x00FF that activates 0x0F00 ends up with only 0x0F00.
    /// </summary>
    public bool Activate(
        RegisterTarget target,
        OutputOwner owner,
        ushort writeMask,
        out OutputOwnershipDiagnostic? diagnostic)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(owner.Id);

        lock (_syncRoot)
        {
            return ActivateCore(target, owner, writeMask, explicitlyActivated: true, out diagnostic);
        }
    }

    /// <summary>
    /// Drops this owner's claim on the target whatever its mask; returns false without a diagnostic
    /// when the target or the owner has no claim.
    /// </summary>
    public bool Release(RegisterTarget target, string ownerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);

        lock (_syncRoot)
        {
            if (!_claims.TryGetValue(target, out var claims))
                return false;

            var removed = claims.RemoveAll(item => string.Equals(item.Owner.Id, ownerId, StringComparison.Ordinal));
            // Removing the emptied list keeps the target out of CreateResolvedSnapshot and the
            // other lookups.
            if (claims.Count == 0)
                _claims.Remove(target);

            return removed > 0;
        }
    }

    public bool TryAuthorizeWrite(
        RegisterTarget target,
        OutputOwner owner,
        out OutputOwnershipDiagnostic? diagnostic)
    {
        // Requests all 16 bits, as the Activate overload does.
        return TryAuthorizeWrite(target, owner, unchecked((ushort)~0), out diagnostic);
    }

    /// <summary>
    /// Validates this writer's effective ownership bit mask. If the writer does not
    /// already own a requested bit and no other active claim overlaps it, the writer
    /// is atomically activated for the missing bits. A higher-priority holder cannot
    /// be displaced by a lower-priority writer.
    /// </summary>
    public bool TryAuthorizeWrite(
        RegisterTarget target,
        OutputOwner owner,
        ushort writeMask,
        out OutputOwnershipDiagnostic? diagnostic)
    {
        ArgumentNullException.ThrowIfNull(owner);

        lock (_syncRoot)
        {
            // Rejected before any lookup, so an empty mask never changes the claims.
            if (writeMask == 0)
            {
                diagnostic = CreateDiagnostic(
                    target,
                    "InvalidWriteMask",
                    $"Writer '{owner.Id}' requested an empty write mask for '{target}'.");
                AddDiagnostic(diagnostic);
                return false;
            }

            var activeClaim = FindClaim(target, owner.Id);
            // True only if the existing claim covers every requested bit: a claim of 0x00FF with a
            // request of 0x0003 gives true, and with 0x0100 gives false. Covering a bit does not
            // mean winning it.
            var alreadyOwnsMask = activeClaim is not null &&
                (activeClaim.WriteMask & writeMask) == writeMask;

            // Manual Override never adopts ambiguous state automatically.
            if (owner.Kind == OutputOwnerKind.ManualOverride &&
                (activeClaim is null ||
                 !activeClaim.ExplicitlyActivated ||
                 !alreadyOwnsMask))
            {
                // Only Activate sets ExplicitlyActivated, so a manual override cannot gain bits
                // here; it must hold an explicit claim that already covers the whole request.
                diagnostic = CreateDiagnostic(
                    target,
                    "ManualOverrideNotActive",
                    $"Manual override '{owner.Id}' must be explicitly activated for mask 0x{writeMask:X4} before it can write '{target}'.");
                AddDiagnostic(diagnostic);
                return false;
            }

            if (!alreadyOwnsMask)
            {
                // Widens the claim instead of replacing it: a claim of 0x000F with a request of
                // 0x0030 becomes 0x003F. Without the OR, ActivateCore would drop the owner's other
                // bits.
                var missingMask = (ushort)((activeClaim?.WriteMask ?? 0) | writeMask);
                // Fails on an equal-priority overlap; ActivateCore has then already set and logged
                // the diagnostic, and no claim has changed.
                if (!ActivateCore(target, owner, missingMask, explicitlyActivated: false, out diagnostic))
                    return false;
            }

            // Storing the claim does not mean winning, because a higher-priority claim on the same
            // bits still takes them.
            if (TryResolveMaskCore(target, owner.Id, writeMask, out var blockingClaim, out var blockedMask))
            {
                diagnostic = null;
                return true;
            }

            // A denied write leaves no implicit claim behind; the previous claim is restored.
            if (!alreadyOwnsMask)
            {
                // The target and the owner's entry exist because ActivateCore just stored them.
                // Putting back the old record restores its mask, sequence and explicit flag, so a
                // denied write does not move the owner later in the tie order.
                var ownerClaims = _claims[target];
                var ownerIndex = ownerClaims.FindIndex(item => string.Equals(item.Owner.Id, owner.Id, StringComparison.Ordinal));
                if (activeClaim is null)
                    ownerClaims.RemoveAt(ownerIndex);
                else
                    ownerClaims[ownerIndex] = activeClaim;
            }

            // blockedMask can gather bits held by several claims, but only the first blocking
            // claim is named.
            diagnostic = CreateDiagnostic(
                target,
                "OwnershipDenied",
                $"Writer '{owner.Id}' ({owner.Kind}) cannot write mask 0x{writeMask:X4} at '{target}'; " +
                $"mask 0x{blockedMask:X4} is owned by '{blockingClaim?.Owner.Id}' ({blockingClaim?.Owner.Kind}).");
            AddDiagnostic(diagnostic);
            return false;
        }
    }

    /// <summary>
    /// Gives one owner for the whole target, ignoring masks.
    /// </summary>
    public OutputOwner? Resolve(RegisterTarget target)
    {
        lock (_syncRoot)
        {
            return ResolveCore(target);
        }
    }

    /// <summary>
    /// Finds the strongest other owner with strictly higher priority whose claim overlaps any
    /// requested bit. It changes no claims and logs nothing, and a zero mask always gives false.
    /// </summary>
    public bool IsSupersededByHigherPriority(
        RegisterTarget target,
        OutputOwner owner,
        ushort writeMask,
        out OutputOwner? overridingOwner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        lock (_syncRoot)
        {
            overridingOwner = _claims.TryGetValue(target, out var claims)
                ? claims
                    .Where(item =>
                        !string.Equals(item.Owner.Id, owner.Id, StringComparison.Ordinal) &&
                        item.Owner.Priority > owner.Priority &&
                        (item.WriteMask & writeMask) != 0)
                    .OrderByDescending(item => item.Owner.Priority)
                    .ThenBy(item => item.ActivationSequence)
                    .Select(item => item.Owner)
                    .FirstOrDefault()
                : null;

            return overridingOwner is not null;
        }
    }

    public IReadOnlyList<OutputOwnershipDiagnostic> GetDiagnostics()
    {
        lock (_syncRoot)
        {
            // Returns a copy, oldest entry first, so callers can read it while new diagnostics
            // arrive.
            return Array.AsReadOnly(_diagnostics.ToArray());
        }
    }

    public IReadOnlyDictionary<RegisterTarget, OutputOwner> CreateResolvedSnapshot()
    {
        lock (_syncRoot)
        {
            // Applies ResolveCore to each target under one lock, so all entries come from the same
            // state.
            return new ReadOnlyDictionary<RegisterTarget, OutputOwner>(
                _claims.Keys
                    .Select(target => (target, owner: ResolveCore(target)))
                    .Where(item => item.owner is not null)
                    .ToDictionary(item => item.target, item => item.owner!));
        }
    }

    /// <summary>
    /// For each claim overlapping the request, effectiveMask is the overlap and winningMask holds
    /// the bits it wins. Example: A (priority 2, mask 0x000F) and B (priority 1, mask 0x00FF),
    /// request 0x0011: A gets effective 0x0001 and wins 0x0001; B gets effective 0x0011 and wins
    /// 0x0010.
    /// </summary>
    public IReadOnlyList<OutputOwnershipClaimSnapshot> CreateClaimSnapshot(
        RegisterTarget target,
        ushort requestedWriteMask)
    {
        // Returns without taking the lock, since no claim can overlap an empty mask.
        if (requestedWriteMask == 0)
            return [];

        lock (_syncRoot)
        {
            if (!_claims.TryGetValue(target, out var claims))
                return [];

            var relevantClaims = claims
                .Where(item => (item.WriteMask & requestedWriteMask) != 0)
                .OrderByDescending(item => item.Owner.Priority)
                .ThenBy(item => item.ActivationSequence)
                .ToArray();
            if (relevantClaims.Length == 0)
                return [];

            return relevantClaims
                .Select(claim =>
                {
                    var effectiveMask = (ushort)(claim.WriteMask & requestedWriteMask);
                    ushort winningMask = 0;
                    for (var bit = 0; bit < 16; bit++)
                    {
                        var bitMask = (ushort)(1 << bit);
                        if ((effectiveMask & bitMask) == 0)
                            continue;

                        // Any claim holding this bit overlaps the request, so searching
                        // relevantClaims finds the same winner as searching all claims.
                        var winner = relevantClaims
                            .Where(item => (item.WriteMask & bitMask) != 0)
                            .OrderByDescending(item => item.Owner.Priority)
                            .ThenBy(item => item.ActivationSequence)
                            .FirstOrDefault();
                        if (ReferenceEquals(winner, claim))
                            winningMask |= bitMask;
                    }

                    return new OutputOwnershipClaimSnapshot(
                        target,
                        claim.Owner,
                        claim.ActivationSequence,
                        claim.ExplicitlyActivated,
                        claim.WriteMask,
                        effectiveMask,
                        winningMask);
                })
                .ToArray();
        }
    }

    /// <summary>
    /// Removes transient protocol masters after an external communication boundary. Manual
    /// Override remains explicit and must be reactivated by the UI/operator workflow.
    /// </summary>
    public void ClearTransientClaims()
    {
        lock (_syncRoot)
        {
            // Keys are copied first because entries are removed from the dictionary inside the
            // loop. Manual override claims keep their mask, sequence and explicit flag.
            foreach (var target in _claims.Keys.ToArray())
            {
                _claims[target].RemoveAll(item => item.Owner.Kind != OutputOwnerKind.ManualOverride);
                if (_claims[target].Count == 0)
                    _claims.Remove(target);
            }
        }
    }

    /// <summary>
    /// Caller must hold the lock. Claims at different priorities may overlap and are settled per
    /// bit later; only an overlap with a different owner at equal priority is rejected.
    /// </summary>
    private bool ActivateCore(
        RegisterTarget target,
        OutputOwner owner,
        ushort writeMask,
        bool explicitlyActivated,
        out OutputOwnershipDiagnostic? diagnostic)
    {
        if (writeMask == 0)
        {
            diagnostic = CreateDiagnostic(
                target,
                "InvalidWriteMask",
                $"Writer '{owner.Id}' requested an empty ownership mask for '{target}'.");
            AddDiagnostic(diagnostic);
            return false;
        }

        if (!_claims.TryGetValue(target, out var claims))
        {
            claims = [];
            _claims.Add(target, claims);
        }

        var existingIndex = claims.FindIndex(item => string.Equals(item.Owner.Id, owner.Id, StringComparison.Ordinal));
        // Checked against the new mask, so an owner can shrink its mask away from an
        // equal-priority peer and succeed.
        var conflictingClaim = claims.FirstOrDefault(item =>
            item.Owner.Priority == owner.Priority &&
            !string.Equals(item.Owner.Id, owner.Id, StringComparison.Ordinal) &&
            (item.WriteMask & writeMask) != 0);
        if (conflictingClaim is not null)
        {
            var overlap = (ushort)(conflictingClaim.WriteMask & writeMask);
            diagnostic = CreateDiagnostic(
                target,
                "ConflictingOutputOwners",
                $"Writer '{owner.Id}' conflicts with '{conflictingClaim.Owner.Id}' at equal priority {owner.Priority} " +
                $"for mask 0x{overlap:X4} at '{target}'. The new claim was rejected.");
            AddDiagnostic(diagnostic);
            return false;
        }

        if (existingIndex >= 0)
        {
            // The explicit flag, once set, stays set until the claim is released or cleared.
            claims[existingIndex] = new ActiveClaim(
                owner,
                ++_activationSequence,
                explicitlyActivated || claims[existingIndex].ExplicitlyActivated,
                writeMask);
        }
        else
        {
            claims.Add(new ActiveClaim(
                owner,
                ++_activationSequence,
                explicitlyActivated,
                writeMask));
        }
        diagnostic = null;
        return true;
    }

    private ActiveClaim? FindClaim(RegisterTarget target, string ownerId)
    {
        return _claims.TryGetValue(target, out var claims)
            ? claims.FirstOrDefault(item => string.Equals(item.Owner.Id, ownerId, StringComparison.Ordinal))
            : null;
    }

    /// <summary>
    /// Ignores masks: the highest-priority claim wins even on bits it does not hold, with ties
    /// going to the earliest sequence. Returns null for an unknown target.
    /// </summary>
    private OutputOwner? ResolveCore(RegisterTarget target)
    {
        if (!_claims.TryGetValue(target, out var claims))
            return null;

        return claims
            .OrderByDescending(item => item.Owner.Priority)
            .ThenBy(item => item.ActivationSequence)
            .Select(item => item.Owner)
            .FirstOrDefault();
    }

    /// <summary>
    /// True only if this owner wins every set bit of writeMask; an unknown target gives false with
    /// blockedMask left at 0.
    /// </summary>
    private bool TryResolveMaskCore(
        RegisterTarget target,
        string ownerId,
        ushort writeMask,
        out ActiveClaim? blockingClaim,
        out ushort blockedMask)
    {
        blockingClaim = null;
        blockedMask = 0;
        if (!_claims.TryGetValue(target, out var claims))
            return false;

        for (var bit = 0; bit < 16; bit++)
        {
            var bitMask = (ushort)(1 << bit);
            if ((writeMask & bitMask) == 0)
                continue;

            var effectiveClaim = claims
                .Where(item => (item.WriteMask & bitMask) != 0)
                .OrderByDescending(item => item.Owner.Priority)
                .ThenBy(item => item.ActivationSequence)
                .FirstOrDefault();
            if (effectiveClaim is null ||
                !string.Equals(effectiveClaim.Owner.Id, ownerId, StringComparison.Ordinal))
            {
                // ??= keeps the first blocker, found at the lowest bit, while blockedMask collects
                // every lost bit. If bits 0 and 4 are held by X and Y, the result is X and 0x0011.
                blockingClaim ??= effectiveClaim;
                blockedMask |= bitMask;
            }
        }

        return blockedMask == 0;
    }

    private static OutputOwnershipDiagnostic CreateDiagnostic(
        RegisterTarget target,
        string code,
        string message)
    {
        // Timestamps are taken in UTC.
        return new OutputOwnershipDiagnostic(DateTime.UtcNow, target, code, message);
    }

    private void AddDiagnostic(OutputOwnershipDiagnostic diagnostic)
    {
        // Keeps the queue at or below DiagnosticCapacity before the new entry is added.
        while (_diagnostics.Count >= DiagnosticCapacity)
            _diagnostics.Dequeue();

        _diagnostics.Enqueue(diagnostic);
    }

    /// <summary>
    /// WriteMask holds the bits this owner claims on one target; ActivationSequence breaks priority
    /// ties, and a lower value wins.
    /// </summary>
    private sealed record ActiveClaim(
        OutputOwner Owner,
        long ActivationSequence,
        bool ExplicitlyActivated,
        ushort WriteMask);
}
