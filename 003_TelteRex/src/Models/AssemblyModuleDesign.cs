namespace TelteRex.Models;

/// <summary>
/// Declares how a child module participates in its containing assembly. The vocabulary belongs
/// to the model so automatic water routing never depends on module names or protocol addresses.
/// </summary>
public enum AssemblyWaterPathKind
{
    /// <summary>
    /// Unspecified leaves routing undecided instead of taking either concrete path.
    /// </summary>
    Unspecified,
    PermanentlyOpen,
    IsolationValves
}

/// <summary>
/// Separates routed machine/module boundaries from assembly observations. Valve/pump points can
/// then resolve either to their owning module or to purpose-built assembly feedback/proof points.
/// </summary>
public enum AssemblyControlSignalDirection { Request, Observation }
/// <summary>
/// Scope says whether a signal addresses one module, a whole loop, or one branch.
/// </summary>
public enum AssemblyControlSignalScope { Module, WaterLoop, WaterBranch }

public enum AssemblyValveCommandKind
{
    Digital,
    AnalogPercent
}

/// <summary>Provides feedback without conferring write authority to a companion valve model.</summary>
public enum AssemblyValveFeedbackOwner
{
    ExistingModule,
    AssemblyModel,
    SuppliedFeedback
}

public enum AssemblyDesignSeverity
{
    Information,
    ReviewNeeded,
    ConfigurationInvalid
}

public enum AssemblySequenceMode
{
    InOrder,
    Simultaneous
}

public enum AssemblyPumpAuthority
{
    AssemblyRequest,
    ExternalController
}

/// <summary>Defines when a pump proof satisfies a requested water-branch path.</summary>
public enum AssemblyPumpStartPolicy
{
    /// <summary>
    /// The policies go from least to most strict: any one ready branch, every requested branch, or
    /// the full series path.
    /// </summary>
    AnyReadyBranch,
    AllRequestedBranches,
    CompleteSeriesPath
}

public enum AssemblyDesignStrategy
{
    /// <summary>
    /// Each strategy keeps two of duties, flows and targets fixed and derives the third.
    /// </summary>
    KeepDutiesAndTargets,
    KeepFlowsAndTargets,
    KeepDutiesAndFlows
}

public enum AssemblyEnableAuthority
{
    /// <summary>
    /// Names which authority may enable the assembly.
    /// </summary>
    Manual,
    PlantTest,
    ExternalSupervisor,
    SignalLink
}

public enum AssemblyFlowMode
{
    /// <summary>
    /// Prescribed takes flows as given; PressureCalculated derives them from pressure.
    /// </summary>
    Prescribed,
    PressureCalculated
}
