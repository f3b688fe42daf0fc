/*
 * Builds a sorted catalog of every numeric value a compiled graph plan exposes, and marks which
 * ones offline plant-test tuning may change. Graph constants are listed first, then each plan
 * node's parameters, then a reset-value entry for each node that keeps state. Lookups against the
 * graph's nodes and links supply module ids and the nodes each value affects. Fixed allow-lists
 * decide which values are tunable, and Bounds turns each value into a range and step. A value that
 * is not tunable gets a zero-width range at its current value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;
public sealed class PlantTestParameterCatalogService
{
 /// <summary>
 /// A block parameter is tunable only when both its block type and its member name appear in these
 /// case-insensitive sets.
 /// </summary>
 private static readonly HashSet<string> SupportedHvacBlocks=new(StringComparer.OrdinalIgnoreCase){"RefrigerantMassFlow","FlashTankLevelTarget","ValveMassFlow","VesselLevelTarget","RefrigerantVesselInventory","EvaporatorLevelTarget"};
 private static readonly HashSet<string> SupportedHvacMembers=new(StringComparer.OrdinalIgnoreCase){"SpecificRefrigerationEffectKjPerKg","DesignMassFlowKgPerSecond","NominalLevelPercent","MassFlowGainPercent","ValveGainPercent","InletMassFlowGainPercent","OutletMassFlowGainPercent","EffectiveLiquidMassSpanKg"};
 /// <summary>
 /// A constant becomes tunable only when it feeds the TimeConstant port of one of these block
 /// types.
 /// </summary>
 private static readonly HashSet<string> SupportedDynamicBlocks=new(StringComparer.OrdinalIgnoreCase){"SensorResponse","Lag","ThermalMass"};
 /// <summary>
 /// Throws when graph or plan is null; ToDictionary also throws if two graph nodes share an Id.
 /// </summary>
 public IReadOnlyList<PlantTestTuningParameterDescriptor> Build(VisualIntegrationGraphDocument graph,CompiledReusableGraphPlan plan){ArgumentNullException.ThrowIfNull(graph);ArgumentNullException.ThrowIfNull(plan);var result=new List<PlantTestTuningParameterDescriptor>();var nodes=graph.Nodes.ToDictionary(n=>n.Id,StringComparer.Ordinal);
 // The constant is tunable when any outgoing link reaches a supported block's TimeConstant port,
 // and Bounds then uses the TimeConstant rule. For example, a value of 20 gives a range of 0.1 to
 // 3600 with a step of max(0.1, 1) = 1. A constant with no graph node gets the "root" module in
 // its id. The affected ids list only link targets, not the constant itself.
 foreach(var constant in plan.Constants.OrderBy(c=>c.NodeId,StringComparer.Ordinal)){nodes.TryGetValue(constant.NodeId,out var node);var link=graph.Links.Where(l=>string.Equals(l.SourceNodeId,constant.NodeId,StringComparison.Ordinal)).Select(l=>new{Link=l,Node=nodes.TryGetValue(l.TargetNodeId,out var target)?target:null}).ToArray();var supported=link.FirstOrDefault(x=>x.Node!=null&&SupportedDynamicBlocks.Contains(x.Node.BlockType??string.Empty)&&string.Equals(x.Link.TargetPort,"TimeConstant",StringComparison.OrdinalIgnoreCase));var tunable=supported!=null;var bounds=Bounds("TimeConstant",constant.Value.Value,tunable);result.Add(new(){Id=StableId(node?.ModuleId,constant.NodeId,PlantTestTuningParameterKind.Constant,"Value"),NodeId=constant.NodeId,DisplayName=constant.DisplayName,BlockType="Constant",Kind=PlantTestTuningParameterKind.Constant,MemberName="Value",UnitId=constant.Value.UnitId,CurrentValue=constant.Value.Value,MinimumValue=bounds.Minimum,MaximumValue=bounds.Maximum,SuggestedStep=bounds.Step,IsTunable=tunable,SafetyReason=tunable?$"Offline tuning is allowed because this constant drives {supported!.Node!.BlockType}.{supported.Link.TargetPort}.":"Frozen: this constant affects limits, sequence logic, scaling, or another behavior that requires explicit engineering review.",AffectedNodeIds=link.Select(x=>x.Link.TargetNodeId).Distinct(StringComparer.Ordinal).ToList()});}
 // Parameters are listed in case-insensitive key order. Their unit comes from UnitFor, which reads
 // the parameter name rather than the block's own UnitId.
 foreach(var block in plan.Nodes.OrderBy(n=>n.Id,StringComparer.Ordinal)){nodes.TryGetValue(block.Id,out var node);foreach(var parameter in block.Parameters.OrderBy(p=>p.Key,StringComparer.OrdinalIgnoreCase)){var tunable=SupportedHvacBlocks.Contains(block.Definition.Type)&&SupportedHvacMembers.Contains(parameter.Key);var bounds=Bounds(parameter.Key,parameter.Value,tunable);result.Add(new(){Id=StableId(node?.ModuleId,block.Id,PlantTestTuningParameterKind.BlockParameter,parameter.Key),NodeId=block.Id,DisplayName=block.DisplayName+" · "+parameter.Key,BlockType=block.Definition.Type,Kind=PlantTestTuningParameterKind.BlockParameter,MemberName=parameter.Key,UnitId=UnitFor(parameter.Key),CurrentValue=parameter.Value,MinimumValue=bounds.Minimum,MaximumValue=bounds.Maximum,SuggestedStep=bounds.Step,IsTunable=tunable,SafetyReason=tunable?"Eligible for bounded offline replay; proposals never edit or activate the live graph.":"Frozen: this parameter is not in the initial HVAC tuning allow-list.",AffectedNodeIds=DirectConsumers(graph,block.Id)});}
  // Every block that is not stateless also gets a ResetValue entry, which is never tunable and so
  // always has a zero-width range.
  if(block.StatePolicy!=ReusableBlockStatePolicy.Stateless){var bounds=Bounds("ResetValue",block.ResetValue,false);result.Add(new(){Id=StableId(node?.ModuleId,block.Id,PlantTestTuningParameterKind.ResetValue,"ResetValue"),NodeId=block.Id,DisplayName=block.DisplayName+" · Reset Value",BlockType=block.Definition.Type,Kind=PlantTestTuningParameterKind.ResetValue,MemberName="ResetValue",UnitId=block.UnitId,CurrentValue=block.ResetValue,MinimumValue=bounds.Minimum,MaximumValue=bounds.Maximum,SuggestedStep=bounds.Step,IsTunable=false,SafetyReason="Frozen: initial-state changes can hide initialization defects and require explicit review.",AffectedNodeIds=[block.Id]});}}
 return result;}
 /// <summary>
 /// Returns the node's direct link targets followed by the node itself, with duplicates removed, so
 /// the list is never empty.
 /// </summary>
 private static List<string> DirectConsumers(VisualIntegrationGraphDocument graph,string nodeId)=>graph.Links.Where(l=>string.Equals(l.SourceNodeId,nodeId,StringComparison.Ordinal)).Select(l=>l.TargetNodeId).Append(nodeId).Distinct(StringComparer.Ordinal).ToList();
 /// <summary>
 /// A missing or blank module becomes "root"; for example, a constant n1 with no module gives
 /// "root/n1/Constant/Value".
 /// </summary>
 private static string StableId(string? moduleId,string nodeId,PlantTestTuningParameterKind kind,string member)=>$"{(string.IsNullOrWhiteSpace(moduleId)?"root":moduleId)}/{nodeId}/{kind}/{member}";
 /// <summary>
 /// The first substring match wins. Scaled ranges follow the current value: a DesignMassFlow of 2
 /// gives 0.5 to 8 with a step of 0.1, and an EffectiveLiquidMassSpan of 10 gives 2.5 to 40 with a
 /// step of 0.5. A name that matches no rule keeps a fixed value.
 /// </summary>
 private static (double Minimum,double Maximum,double Step) Bounds(string member,double current,bool tunable){if(!tunable)return(current,current,0);if(member.Contains("TimeConstant",StringComparison.OrdinalIgnoreCase))return(0.1,3600,Math.Max(.1,Math.Abs(current)*.05));if(member.Contains("NominalLevel",StringComparison.OrdinalIgnoreCase))return(0,100,1);if(member.Contains("GainPercent",StringComparison.OrdinalIgnoreCase))return(0,200,Math.Max(.5,Math.Abs(current)*.05));if(member.Contains("EffectiveLiquidMassSpan",StringComparison.OrdinalIgnoreCase))return(Math.Max(.001,Math.Abs(current)*.25),Math.Max(1,Math.Abs(current)*4),Math.Max(.1,Math.Abs(current)*.05));if(member.Contains("DesignMassFlow",StringComparison.OrdinalIgnoreCase))return(Math.Max(.001,Math.Abs(current)*.25),Math.Max(.01,Math.Abs(current)*4),Math.Max(.01,Math.Abs(current)*.05));if(member.Contains("SpecificRefrigerationEffect",StringComparison.OrdinalIgnoreCase))return(25,1000,Math.Max(1,Math.Abs(current)*.05));return(current,current,0);}
 /// <summary>
 /// The Gain check stops gain members from being read as mass flow. MassFlowGainPercent skips
 /// "kg_s" and falls through to "percent", while DesignMassFlowKgPerSecond maps to "kg_s".
 /// </summary>
 private static string UnitFor(string member)=>member.Contains("EffectiveLiquidMassSpan",StringComparison.OrdinalIgnoreCase)?"kg":member.Contains("MassFlow",StringComparison.OrdinalIgnoreCase)&&!member.Contains("Gain",StringComparison.OrdinalIgnoreCase)?"kg_s":member.Contains("Percent",StringComparison.OrdinalIgnoreCase)?"percent":member.Contains("SpecificRefrigerationEffect",StringComparison.OrdinalIgnoreCase)?"kJ_kg":"unitless";
}
