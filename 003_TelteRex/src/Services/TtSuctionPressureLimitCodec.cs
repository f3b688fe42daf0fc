namespace TelteRex.Services
{
    /// <summary>
    /// TTH/TTS suction pressure cut-out settings 225 and 243 are 16-bit firmware
    /// registers that accept gauge pressure in kPa on write and return absolute
    /// pressure in kPa on readback. Control Center interprets those raw registers
    /// as PSI only when converting them for display or input.
    /// </summary>
    public static class TtSuctionPressureLimitCodec
    {
        /// <summary>
        /// Dividing a kPa value by this gives PSI. For example, 100 kPa / 6.89476 is about 14.5
        /// PSI.
        /// </summary>
        private const double KpaPerPsi = 6.89476;
        /// <summary>
        /// The gap between gauge and absolute readback is a whole 101 kPa, so a round trip of a
        /// write to its readback adds exactly 101.
        /// </summary>
        private const int AtmosphericKpa = 101;

        /// <summary>
        /// Only these two register offsets use the gauge and absolute kPa encoding.
        /// </summary>
        public static bool IsRegisterOffset(int offset) => offset is 225 or 243;

        /// <summary>Raw gauge-kPa write value to the gauge PSI entered in Control Center.</summary>
        public static double DecodeWrite(ushort gaugeKpa)
        {
            return gaugeKpa / KpaPerPsi;
        }

        /// <summary>Raw absolute-kPa readback value to the gauge PSI shown in Control Center.</summary>
        public static double DecodeReadback(ushort absoluteKpa)
        {
            // Readback values below 101 give a negative gauge PSI. For example, 50 gives (50 −
            // 101) / 6.89476, about −7.4 PSI.
            return (absoluteKpa - AtmosphericKpa) / KpaPerPsi;
        }

        /// <summary>Gauge PSI to the matching raw absolute-kPa readback value.</summary>
        public static ushort EncodeReadback(double gaugePsi)
        {
            // Rounded to the nearest kPa and clamped to the 16-bit range. For example, 10 PSI
            // becomes 68.9 + 101 = 169.9, stored as 170.
            return (ushort)System.Math.Clamp(System.Math.Round(gaugePsi * KpaPerPsi + AtmosphericKpa), 0, ushort.MaxValue);
        }

        /// <summary>Accepted raw gauge-kPa write value to the returned raw readback value.</summary>
        public static ushort WriteToReadback(ushort gaugeKpa)
        {
            // Saturates at 65535, so gauge writes of 65434 or more all read back as 65535.
            return (ushort)System.Math.Min(gaugeKpa + AtmosphericKpa, ushort.MaxValue);
        }
    }
}
