/*
 * Wraps fault-injection enums as bindable options whose display names come from localized
 * resources, plus a record that turns a draft into a one-line summary. Calling RefreshLanguage
 * after a language change raises a notification so bound views read the name again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels
{
    public sealed class InjectionScenarioOption : ObservableObject
    {
        public AlarmFaultInjectionKind Kind { get; }
        public string DisplayName
        {
            get
            {
                var key = "Injection_Kind_" + Kind.ToString();
                // Passed as the fallback for the resource lookup, and any kind not listed falls to
                // the last arm.
                var fallback = Kind switch
                {
                    AlarmFaultInjectionKind.PointOverride => "Change a compressor measurement",
                    AlarmFaultInjectionKind.AlarmBit => "Assert or clear a status / alarm bit",
                    AlarmFaultInjectionKind.FlowLoss => "Lose water flow",
                    AlarmFaultInjectionKind.PowerInterruption => "Interrupt power",
                    AlarmFaultInjectionKind.CommunicationLoss => "Lose communication",
                    _ => "Disturb communication"
                };
                return LocalizationResourceHelper.GetString(key, fallback);
            }
        }
        public InjectionScenarioOption(AlarmFaultInjectionKind kind) => Kind = kind;

        public void RefreshLanguage() => OnPropertyChanged(nameof(DisplayName));
    }

    public sealed record InjectionDraftRow(AlarmFaultInjectionDraft Draft)
    {
        /// <summary>
        /// A temporary option supplies the localized kind name. Times show up to two decimals, so
        /// 1.5 and 3.25 give "1.5–3.25 s".
        /// </summary>
        public string Summary => $"{Draft.TargetName} · {new InjectionScenarioOption(Draft.Kind).DisplayName} · {Draft.StartSeconds:0.##}–{Draft.EndSeconds:0.##} s";
    }

    public sealed class InjectionTransitionOption : ObservableObject
    {
        public AlarmFaultTransitionShape Shape { get; }
        /// <summary>
        /// The fallback here is the bare enum name.
        /// </summary>
        public string DisplayName => LocalizationResourceHelper.GetString("Injection_Shape_" + Shape.ToString(), Shape.ToString());
        public InjectionTransitionOption(AlarmFaultTransitionShape shape) => Shape = shape;

        public void RefreshLanguage() => OnPropertyChanged(nameof(DisplayName));
    }
}
