/*
 * Describes a chiller machine and its compressor units, checks their capacity and ordering limits,
 * and turns a valid machine into controller settings. MatchSystemToCompressors derives the campus
 * figures from the unit capacities and returns a validated copy. CreateSettings validates before
 * deriving per-compressor values, so an invalid machine never yields settings.
 */
using System; using System.Linq;
namespace PidLab.Core;
/// <summary>
/// TT units must lie between 300 and 700 kW, and any other defined model must be exactly 1600 kW.
/// </summary>
public sealed record ChillerUnit{public CompressorModel Model{get;init;} public double CapacityKw{get;init;}=300; public int StartOrder{get;init;}=1; public int StopOrder{get;init;}=1; public void Validate(){if(!Enum.IsDefined(Model)||!double.IsFinite(CapacityKw)||(Model==CompressorModel.TT?CapacityKw<300||CapacityKw>700:CapacityKw!=1600))throw new ArgumentException("TT capacity must be 300–700 kW; VTX capacity is 1600 kW.");}}
public sealed record ChillerMachine{
 public ChillerCoolingType CoolingType{get;init;}
 public double DesignCapacityKw{get;init;}=900;
 public int Compressors{get;init;}=3;
 public double CampusDesignKw{get;init;}=1800; public ChillerUnit[]? Units{get;init;} public double CampusSharePercent{get;init;}=50;
 public double ServedDesignKw=>CampusDesignKw*CampusSharePercent/100;
 public double AppliedLoad(double campusPercent)=>ServedDesignKw*campusPercent/100;
 /// <summary>
 /// Makes the served load equal the machine capacity where possible. With units of 3×500 kW and a
 /// 50% share, CampusDesignKw becomes 3000 and ServedDesignKw 1500. The share is raised first so
 /// that CampusDesignKw never exceeds 32000.
 /// </summary>
 public ChillerMachine MatchSystemToCompressors(){var capacity=Units?.Sum(u=>u.CapacityKw)??DesignCapacityKw;var share=Math.Max(CampusSharePercent,capacity/32000*100);var updated=this with {DesignCapacityKw=capacity,CampusSharePercent=share,CampusDesignKw=Math.Min(32000,capacity*100/share)};updated.Validate();return updated;}
 /// <summary>
 /// AppliedLoad(125) caps the served design load at 16000 kW. With the defaults, 125% of 900 kW is
 /// 1125.
 /// </summary>
 public void Validate(){if(!Enum.IsDefined(CoolingType)||Compressors<1||Compressors>(CoolingType==ChillerCoolingType.AirCooled?4:8)||!double.IsFinite(DesignCapacityKw)||DesignCapacityKw<Compressors*10||DesignCapacityKw>Compressors*1600||!double.IsFinite(CampusDesignKw)||CampusDesignKw<10||CampusDesignKw>32000||!double.IsFinite(CampusSharePercent)||CampusSharePercent<1||CampusSharePercent>100||AppliedLoad(125)>20000)throw new ArgumentException("Invalid machine capacity or served campus load (maximum applied load is 20000 kW).");ValidateUnits(Units,Compressors);if(Units!=null&&Math.Abs(Units.Sum(u=>u.CapacityKw)-DesignCapacityKw)>1e-6)throw new ArgumentException("Machine capacity must equal the sum of its units.");}
 /// <summary>
 /// Null units are accepted. Otherwise, for three units, start orders {2,1,3} pass but {1,1,3}
 /// fails.
 /// </summary>
 internal static void ValidateUnits(ChillerUnit[]?units,int count){if(units==null)return;if(units.Length!=count||units.Any(u=>u==null))throw new ArgumentException("Invalid unit count.");foreach(var unit in units)unit.Validate();var expected=Enumerable.Range(1,count);if(!units.Select(u=>u.StartOrder).Order().SequenceEqual(expected)||!units.Select(u=>u.StopOrder).Order().SequenceEqual(expected))throw new ArgumentException("Start and stop orders must each contain every rank once.");}
 /// <summary>
 /// Example: 900 kW over three water-cooled compressors gives 300 kW each, 60 kW electrical and
 /// 9000 litres.
 /// </summary>
 public ChillerSettings CreateSettings(){Validate();var waterCooled=CoolingType==ChillerCoolingType.WaterCooled;return new ChillerSettings{Compressors=Compressors,CapacityKw=DesignCapacityKw/Compressors,Units=Units?.ToArray(),ElectricalKw=DesignCapacityKw/Compressors/(waterCooled?5:3.2),WaterLitres=Math.Clamp(DesignCapacityKw*(waterCooled?10:8),100,20000),StartupCommand=waterCooled?35:40,MinimumCommand=waterCooled?25:30,StageSeconds=180,StageDownSeconds=60,StageStabilitySeconds=120,MinimumOnSeconds=180,MinimumOffSeconds=180,ActuatorSeconds=waterCooled?2:3,Kp=40,Ki=waterCooled?.12:.15};}
}
public sealed record ChillerLoadPhase(double Seconds,double TargetPercent,bool Ramp);
