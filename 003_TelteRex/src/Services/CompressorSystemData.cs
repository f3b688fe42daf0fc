/*
 * Holds one reading of a compressor's state: pressures, several temperatures, speed, power,
 * demand, motor current, superheat, a bearing controller state code and two flags. It only stores
 * values and checks none of them.
 */
using TelteRex.Models;
namespace TelteRex.Services
{
    public class CompressorSystemData
    {
        public double SuctionPressure { get; set; }
        public double DischargePressure { get; set; }
        public double SuctionTemperature { get; set; }
        public double DischargeTemperature { get; set; }
        public double MotorTemperature { get; set; }
        public double BearingTemperature { get; set; }
        public double InverterTemperature { get; set; }
        public double CavityTemperature { get; set; }
        public double ScrTemperature { get; set; }
        public int BearingMotorControllerState { get; set; }
        public double RPM { get; set; }
        public double PowerKW { get; set; }
        public double Demand { get; set; }
        public double MotorCurrent { get; set; }
        public double SuctionSuperheat { get; set; }
        public double DischargeSuperheat { get; set; }
        public bool IsStarting { get; set; }
        /// <summary>
        /// Starts as true, so a new instance reports working VFD communication until something sets
        /// it to false. Every other property starts at its type default.
        /// </summary>
        public bool VfdCommOK { get; set; } = true;
    }
}
