/*
 * Wraps a PlantTestPhaseDefinition as an editable, observable item and turns the edits back into a
 * new definition. The constructor copies every field from the source; ToModel copies them back,
 * trimming the text fields. The Localized properties are computed from Name, Interpolation and
 * Notes, and the toolkit's change hooks raise their notifications whenever those values change.
 * PlantTestKeyedSignalOption holds a signal choice and builds its one-line display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels
{
    public partial class PlantTestPhaseItem : ObservableObject
    {
        [ObservableProperty]
        private string _id;

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private double _durationSeconds;

        [ObservableProperty]
        private double _loadStartPercent;

        [ObservableProperty]
        private double _loadEndPercent;

        [ObservableProperty]
        private double _otherChillersStartPercent;

        [ObservableProperty]
        private double _otherChillersEndPercent;

        [ObservableProperty]
        private bool _enableRequest;

        [ObservableProperty]
        private PlantTestInterpolation _interpolation;

        [ObservableProperty]
        private double? _condenserEnteringStartCelsius;

        [ObservableProperty]
        private double? _condenserEnteringEndCelsius;

        [ObservableProperty]
        private double? _ambientStartCelsius;

        [ObservableProperty]
        private double? _ambientEndCelsius;

        [ObservableProperty]
        private string _notes;

        /// <summary>
        /// Assigns the generated properties' backing fields directly, so no PropertyChanged events
        /// or On...Changed hooks fire while the item is being built from the model.
        /// </summary>
        public PlantTestPhaseItem(PlantTestPhaseDefinition source)
        {
            _id = source.Id;
            _name = source.Name;
            _durationSeconds = source.DurationSeconds;
            _loadStartPercent = source.LoadStartPercent;
            _loadEndPercent = source.LoadEndPercent;
            _otherChillersStartPercent = source.OtherChillersStartPercent;
            _otherChillersEndPercent = source.OtherChillersEndPercent;
            _enableRequest = source.EnableRequest;
            _interpolation = source.Interpolation;
            _notes = source.Notes;
            _condenserEnteringStartCelsius = source.CondenserEnteringStartCelsius;
            _condenserEnteringEndCelsius = source.CondenserEnteringEndCelsius;
            _ambientStartCelsius = source.AmbientStartCelsius;
            _ambientEndCelsius = source.AmbientEndCelsius;
        }

        /// <summary>
        /// Recomputed on every read rather than stored, so it only refreshes in a view when a
        /// notification for it is raised.
        /// </summary>
        public string LocalizedName => IntegrationDisplayText.Localize(Name);

        /// <summary>
        /// The enum identifier from ToString serves as the lookup text, so renaming an enum member
        /// changes the text that gets localized.
        /// </summary>
        public string LocalizedInterpolation => IntegrationDisplayText.Localize(Interpolation.ToString());

        public string LocalizedNotes => IntegrationDisplayText.Localize(Notes);

        /// <summary>
        /// The toolkit-generated setters call these hooks after the value changes; without them,
        /// bindings to the Localized properties would keep showing stale text.
        /// </summary>
        partial void OnNameChanged(string value)
        {
            OnPropertyChanged(nameof(LocalizedName));
        }

        partial void OnInterpolationChanged(PlantTestInterpolation value)
        {
            OnPropertyChanged(nameof(LocalizedInterpolation));
        }

        partial void OnNotesChanged(string value)
        {
            OnPropertyChanged(nameof(LocalizedNotes));
        }

        /// <summary>
        /// Builds a new definition from the current edits instead of updating the source. Only Id,
        /// Name and Notes are trimmed; the numbers, the flag, the interpolation and the nullable
        /// temperatures are copied as they are.
        /// </summary>
        public PlantTestPhaseDefinition ToModel()
        {
            return new PlantTestPhaseDefinition
            {
                Id = Id.Trim(),
                Name = Name.Trim(),
                DurationSeconds = DurationSeconds,
                LoadStartPercent = LoadStartPercent,
                LoadEndPercent = LoadEndPercent,
                OtherChillersStartPercent = OtherChillersStartPercent,
                OtherChillersEndPercent = OtherChillersEndPercent,
                EnableRequest = EnableRequest,
                Interpolation = Interpolation,
                Notes = Notes.Trim(),
                CondenserEnteringStartCelsius = CondenserEnteringStartCelsius,
                CondenserEnteringEndCelsius = CondenserEnteringEndCelsius,
                AmbientStartCelsius = AmbientStartCelsius,
                AmbientEndCelsius = AmbientEndCelsius,
            };
        }
    }

    /// <summary>
    /// IsAvailable is carried with the option but plays no part in the Display text.
    /// </summary>
    public sealed record PlantTestKeyedSignalOption(string SignalId, string DisplayName, string UnitId, bool IsAvailable)
    {
        /// <summary>
        /// A blank or whitespace-only UnitId is left out. For example, "Flow", "U1", "S1" gives
        /// "Flow · U1 · S1", while "Flow", " ", "S1" gives "Flow · S1".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(UnitId)
            ? DisplayName + " · " + SignalId
            : $"{DisplayName} · {UnitId} · {SignalId}";
    }
}
