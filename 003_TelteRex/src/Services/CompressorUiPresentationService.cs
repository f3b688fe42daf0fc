/*
 * Turns a CompressorUiPresentationContext into UI decisions and localized text for the compressor
 * screen. Most queries are forwarded to one of two type adapters, and context.IsTtMode alone
 * decides which one. Vane editing, controlled assist shutdown, mode text and access level text are
 * worked out here from the context directly. Both adapters are created with the service and reused
 * for every call.
 */
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class CompressorUiPresentationService
{
    /// <summary>
    /// Chosen by GetAdapter when IsTtMode is true; _vtAdapter covers every other context.
    /// </summary>
    private readonly ICompressorTypeUiAdapter _ttAdapter = new TtCompressorTypeUiAdapter();
    private readonly ICompressorTypeUiAdapter _vtAdapter = new VtCompressorTypeUiAdapter();

    /// <summary>
    /// Static, so the option list can be bound without a service instance, and it is always the VT
    /// list whatever the mode.
    /// </summary>
    public static IReadOnlyList<VtCapacityOption> VtCapacityOptions => VtCompressorTypeUiAdapter.GetCapacityOptions();

    public bool IsVttModel(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).IsVttModel(context);
    }

    public bool IsVtxIgvActive(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).IsVtxIgvActive(context);
    }

    public bool SupportsIgvControl(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).SupportsIgvControl(context);
    }

    public bool UsesIfvPosition(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).UsesIfvPosition(context);
    }

    /// <summary>
    /// The override flag is required first. With the VT adapter, IsVttModel and SupportsIgvControl
    /// are opposites, so in VT mode the override flag alone decides.
    /// </summary>
    public bool CanEditVanePosition(CompressorUiPresentationContext context)
    {
        return context.IsVanePositionOverride &&
               (context.IsTtMode || IsVttModel(context) || SupportsIgvControl(context));
    }

    public bool ShouldShowControlledAssistShutdown(CompressorUiPresentationContext context)
    {
        return context.IsTtMode && IsControlledAssistShutdownMode(context.ActiveSimulationMode);
    }

    /// <summary>
    /// Returns "Disabled" when not in TT mode, when the mode is neither Formula nor StateBased, or
    /// when the timer setting is zero or negative. Example: TT mode, Formula, timer 30 and not
    /// active gives "Ready".
    /// </summary>
    public string GetControlledAssistStateText(CompressorUiPresentationContext context)
    {
        if (!ShouldShowControlledAssistShutdown(context) || context.ShutdownTimerSetting <= 0)
        {
            return LocalizationResourceHelper.GetString("Common_Disabled", "Disabled");
        }

        return context.IsControlledAssistShutdownActive
            ? LocalizationResourceHelper.GetString("Common_Active", "Active")
            : LocalizationResourceHelper.GetString("Common_Ready", "Ready");
    }

    public string GetControlledAssistModeText(CompressorUiPresentationContext context)
    {
        // Each known mode maps to a resource key paired with an English default; any other enum
        // value shows its raw enum name.
        return context.ActiveSimulationMode switch
        {
            SimulationModeType.StateBased => LocalizationResourceHelper.GetString("Home_ModeStateBasedTitle", "Compressor Behavior Model"),
            SimulationModeType.Formula => LocalizationResourceHelper.GetString("Home_ModeFormulaTitle", "Basic Calculated Model"),
            SimulationModeType.TableDriven => LocalizationResourceHelper.GetString("Home_ModeTableDrivenTitle", "Machine Log Replay"),
            SimulationModeType.Off => LocalizationResourceHelper.GetString("Common_Off", "Off"),
            _ => context.ActiveSimulationMode.ToString()
        };
    }

    /// <summary>
    /// TableDriven and Off are excluded. The method is static so callers can test a mode without a
    /// context.
    /// </summary>
    public static bool IsControlledAssistShutdownMode(SimulationModeType mode)
    {
        return mode is SimulationModeType.Formula or SimulationModeType.StateBased;
    }

    public string GetAccessLevelText(CompressorAccessLevel accessLevel)
    {
        // Levels outside the four named ones fall back to the numeric format; for example, an
        // undefined level 7 is shown with 7 in the "Access {0}" text.
        return accessLevel switch
        {
            CompressorAccessLevel.ReadOnly => LocalizationResourceHelper.GetString("Compressor_ReadOnlyAccess", "Read Only Access"),
            CompressorAccessLevel.User => LocalizationResourceHelper.GetString("Compressor_UserAccess", "Basic Access"),
            CompressorAccessLevel.Technician => LocalizationResourceHelper.GetString("Compressor_TechnicianAccess", "Service Technician Access"),
            CompressorAccessLevel.Oem => LocalizationResourceHelper.GetString("Compressor_OemAccess", "OEM Access"),
            _ => LocalizationResourceHelper.Format("Compressor_AccessValueFormat", "Access {0}", (int)accessLevel)
        };
    }

    public string GetControlledAssistSummary(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).GetControlledAssistSummary(context);
    }

    public string GetVanePositionLabel(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).GetVanePositionLabel(context);
    }

    public string GetSecondaryValveLabel(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).GetSecondaryValveLabel(context);
    }

    public string GetVtCapacityStatusText(CompressorUiPresentationContext context)
    {
        return GetAdapter(context).GetVtCapacityStatusText(context);
    }

    /// <summary>
    /// compressorStatus is a bit field read by the adapter. The context only selects which adapter
    /// reads it.
    /// </summary>
    public CompressorStatusIndicatorPresentation GetStatusIndicatorPresentation(
        CompressorUiPresentationContext context,
        ushort compressorStatus)
    {
        return GetAdapter(context).GetStatusIndicatorPresentation(compressorStatus);
    }

    private ICompressorTypeUiAdapter GetAdapter(CompressorUiPresentationContext context)
    {
        return context.IsTtMode ? _ttAdapter : _vtAdapter;
    }
}
