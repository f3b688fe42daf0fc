using System;

namespace TelteRex.Models
{
    /// <summary>
    /// 출력 값과 그 값의 출처 정보를 담는 모델.
    /// StateTableLookup 출력에 InterpolationMethod, LookupParameter를 추가.
    /// double로 암시적 변환이 가능하므로 기존 코드에 영향을 주지 않음.
    /// </summary>
    public class SimulatedValue
    {
        public double Value { get; set; }
        public ValueSource Source { get; set; }
        /// <summary>
        /// Local time, not UTC, stamped when the object is built rather than when Value is set.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// StateTableLookup 출력인 경우 보간 방식 (None/Linear/Logarithmic).
        /// </summary>
        public Models.InterpolationMethod? InterpolationMethod { get; set; }

        /// <summary>
        /// StateTableLookup 출력인 경우 탐색 기준 파라미터 명칭 (예: "Temperature").
        /// </summary>
        public string? LookupParameter { get; set; }

        /// <summary>
        /// Used by the implicit conversion from double, so a bare number always has origin Unknown
        /// and no lookup details.
        /// </summary>
        public SimulatedValue(double value)
        {
            Value  = value;
            Source = ValueSource.Unknown;
        }

        public SimulatedValue(double value, ValueSource source,
            Models.InterpolationMethod? interpolationMethod = null, string? lookupParameter = null)
        {
            Value               = value;
            Source              = source;
            InterpolationMethod = interpolationMethod;
            LookupParameter     = lookupParameter;
        }

        public override string ToString()
        {
            // Lookup details appear only for StateTableLookup values that have an interpolation
            // method; otherwise only value and source show, e.g. "3.14 (Unknown)".
            if (Source == ValueSource.StateTableLookup && InterpolationMethod != null)
                return $"{Value:F2} ({Source}, {InterpolationMethod}, by {LookupParameter})";
            return $"{Value:F2} ({Source})";
        }

        /// <summary>
        /// A null SimulatedValue throws here, since there is no null check.
        /// </summary>
        public static implicit operator double(SimulatedValue sv) => sv.Value;
        public static implicit operator SimulatedValue(double value) => new SimulatedValue(value);
    }
}
