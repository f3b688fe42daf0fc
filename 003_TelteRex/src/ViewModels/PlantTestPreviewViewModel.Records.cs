/*
 * Nested record shapes for a snapshot of the preview display and for a response check's summary
 * figures, plus a band test on single preview samples.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PidLab.Core.Preview;
using System.Numerics;
using TelteRex.Models;

namespace TelteRex.ViewModels;
public partial class PlantTestPreviewViewModel : ObservableObject, IDisposable
{
 sealed record DisplayCheckpoint(PreviewResult Result,PreviewResult? Comparison,PreviewInput Input,double Position,double Cursor,double Zoom,double Pan,string State,string Caption,Dictionary<string,string>? AppliedValues);
 sealed record ResponseCheck(double FinalCelsius,bool ReachedBand,bool SettledAtEnd,double InBandPercent,double HandSeconds,double AutoSeconds);
 /// <summary>
 /// The tolerance is inclusive at 0.3 degrees: with target 60.0, leaving 60.3 is in band and 60.31
 /// is not.
 /// </summary>
 internal static bool IsWithinBand(PidLab.Core.Preview.PreviewSample s)=>Math.Abs(s.LeavingCelsius.Value-s.TargetCelsius.Value)<=.3;
}
