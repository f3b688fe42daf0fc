/*
 * Turns one captured modular-plant run into two read-outs: a plain-text summary of a single frame,
 * and a self-contained HTML page covering every frame. Both parse the activated program JSON
 * stored in the capture and pick the modules that carry compressor equipment. Both look up
 * recorded values by slash-separated signal ids whose segments are URI-escaped. Inspect can reuse
 * an already parsed program across calls, while Html parses its own copy and hands everything to
 * an embedded script that builds the chart and per-sample cards in the browser.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Creates narrow, labeled delivered-cooling reports from one activated modular run.</summary>
public static class ModularCapacityReport
{
    /// <summary>
    /// Enum values are written and read as their names rather than numbers, both for the stored
    /// program and for the JSON embedded in the HTML page.
    /// </summary>
    private static readonly JsonSerializerOptions Options=new(){Converters={new JsonStringEnumConverter()}};

    /// <summary>
    /// Parses the program snapshot kept with the run; the null-forgiving operator only silences the
    /// compiler, so callers get whatever the deserializer returns.
    /// </summary>
    public static ProjectPlantProgramDefinition ReadProgram(ModularRunCapture run)=>
        JsonSerializer.Deserialize<ProjectPlantProgramDefinition>(run.ProgramJson,Options)!;

    /// <summary>
    /// Builds a multi-line summary of one frame: a run/cycle/time header, one line per
    /// compressor-bearing module, the plant totals, then evaporator-side water connections joined
    /// by semicolons.
    /// </summary>
    public static string Inspect(ModularRunCapture run,ModularRunFrame frame,ProjectPlantProgramDefinition? cachedProgram=null)
    {
        // Passing the parsed program in avoids deserializing ProgramJson again for every frame
        // inspected from the same run.
        var program=cachedProgram??ReadProgram(run);
        // Takes the first value with the matching id and shows it only when quality is Good and
        // the value is non-null, with two decimals in the current culture. So 12.345 becomes
        // "12.35", or "12,35" under a comma-decimal culture, and anything missing, bad or null
        // reads "unavailable".
        string Value(string id)=>frame.Values.FirstOrDefault(v=>v.SignalId==id) is {Quality:SystemPointQuality.Good,Value:{} x}
            ? x.ToString("0.00",CultureInfo.CurrentCulture) : "unavailable";
        string Module(ProjectPlantModuleDefinition m)
        {
            // Escaping the instance id keeps a space or slash in it from breaking the signal path;
            // "CH 01" gives the prefix "water/CH%2001/".
            var p="water/"+Uri.EscapeDataString(m.InstanceId)+"/";
            // Only the first evaporator port that names a series outlet port is used, and a module
            // without one gets no temperature path. Inside the lambda, p is the port, not the
            // prefix string.
            var inlet=m.WaterPorts.FirstOrDefault(p=>p.Side==ModuleWaterSide.Evaporator&&p.SeriesOutletPort is not null);
            // The outlet temperature is looked up under the same module prefix, using the port
            // name stored in SeriesOutletPort.
            var path=inlet is null?"No connected evaporator ports":Value(p+Uri.EscapeDataString(inlet.Name)+"/temperature")+" → "+Value(p+Uri.EscapeDataString(inlet.SeriesOutletPort!)+"/temperature")+" °C";
            return $"{m.DisplayName}: {path}; delivered {Value("delivered/module/"+Uri.EscapeDataString(m.InstanceId)+"/kW")} kW";
        }
        // A module counts as a chiller only if some equipment item has DeviceKind exactly
        // "Compressor"; output order follows program.Modules.
        var chillers=program.Modules.Where(m=>m.Equipment.Any(e=>e.DeviceKind=="Compressor")).Select(Module);
        // Keeps connections whose target is an evaporator-side port on a module in the program,
        // whatever the source port's side.
        var connections=program.WaterConnections.Where(c=>program.Modules.Any(m=>m.InstanceId==c.Target.ModuleId&&
            m.WaterPorts.Any(p=>p.Name==c.Target.PortName&&p.Side==ModuleWaterSide.Evaporator))).Select(c=>
            $"{c.Source.ModuleId}/{c.Source.PortName} → {c.Target.ModuleId}/{c.Target.PortName}");
        // Seconds print with at most three decimals and trailing zeros dropped, so 12.5 prints as
        // "12.5".
        return $"Run {run.Generation} • cycle {frame.Cycle} • {frame.Seconds:0.###} s\n"+string.Join("\n",chillers)+
            $"\nPlant delivered: {Value("delivered/plant/kW")} kW; common series flow: {Value("delivered/plant/series-flow")} kg/s\n"+
            string.Join("; ",connections);
    }

    /// <summary>
    /// Produces one standalone HTML document with the run data embedded as JSON. Its inline script
    /// draws the kW history, a sample slider, phase buttons and per-chiller cards without fetching
    /// anything.
    /// </summary>
    public static string Html(ModularRunCapture capture)
    {
        // Parses ProgramJson the same way ReadProgram does.
        var program=JsonSerializer.Deserialize<ProjectPlantProgramDefinition>(capture.ProgramJson,Options)!;
        // Uses the same options, so enum-typed values reach the page as names. The default encoder
        // also escapes '<' and '>' inside strings, so embedded text cannot end the script element
        // early.
        string Json(object value)=>JsonSerializer.Serialize(value,Options);
        // Selects by compressor equipment, the same rule Inspect uses for chillers.
        bool ModuleWithEvaporator(ProjectPlantModuleDefinition m)=>m.Equipment.Any(e=>e.DeviceKind=="Compressor");
        // Property names here become the JSON keys the script reads: capture fields keep
        // PascalCase (d.ProjectName, d.Generation), and the rest stay lowercase, so a rename needs
        // the matching script change. Frames keep only water, delivered, energy and compressor
        // signals plus manually owned values, which are all the script looks up. compressorStates
        // maps each enum integer to its name so a numeric state reading can be labelled.
        var model=new{
            capture.Generation,capture.ProjectName,capture.ProgramSha256,capture.DroppedFrames,capture.DroppedEvents,
            basis=program.DeliveredCoolingBasis,
            limitations="Water-side estimate from committed model ports, not a calibrated physical measurement. Configured constant fluid properties are a reporting basis; the existing scoped thermal solver assumes water (cp 4.186 kJ/kg/K). Storage, transport delay and transients can separate delivered-water cooling from modeled refrigerant cooling. Demand is a command, not delivered capacity. No design-capacity or controller acceptance is inferred. Manual inputs and proof faults remain explicit in the same run. Condenser piping, CH01 water-enable scope and CH01-to-CH02 staging are not qualified here.",
            modules=program.Modules.Where(ModuleWithEvaporator).Select(m=>new{id=m.InstanceId,name=m.DisplayName,inlet=m.WaterPorts.FirstOrDefault(p=>p.Side==ModuleWaterSide.Evaporator&&p.SeriesOutletPort is not null)?.Name,outlet=m.WaterPorts.FirstOrDefault(p=>p.Side==ModuleWaterSide.Evaporator&&p.SeriesOutletPort is not null)?.SeriesOutletPort,compressors=m.Equipment.Where(e=>e.DeviceKind=="Compressor").Select(e=>new{id=e.StableId,name=e.DisplayName})}),
            connections=program.WaterConnections,
            signals=capture.Signals,
            frames=capture.Frames.Select(f=>new{f.Cycle,f.Seconds,values=f.Values.Where(v=>v.SignalId.StartsWith("water/") || v.SignalId.StartsWith("delivered/") || v.SignalId.StartsWith("energy/") || v.SignalId.StartsWith("compressor/") || v.ManualOwner is not null)}),
            phases=capture.Events.Where(e=>e.Kind=="Test phase"),
            compressorStates=Enum.GetValues<CompressorState>().ToDictionary(s=>(int)s,s=>s.ToString())};
        // With three dollar signs only triple braces interpolate, so CSS and JavaScript braces
        // stay literal. The script's id() percent-encodes each segment, plus ! ' ( ) *, to match
        // Uri.EscapeDataString on the C# side. The y-axis always spans at least 0 to 1 kW; with
        // t0=0, t1=100, lo=0 and hi=200, a 100 kW sample at 50 s plots at (500, 100). Curves break
        // at unavailable samples, the slider starts on the last frame, and a phase button jumps to
        // the first frame at or after the phase time.
        return $$$"""
<!doctype html><html lang="en"><meta charset="utf-8"><meta name="viewport" content="width=device-width">
<title>QuavoDor delivered cooling run</title><style>
body{font:15px system-ui,sans-serif;margin:24px auto;padding:0 18px;max-width:1200px;color:#183445;background:#f4f7fa}h1{font-size:26px}section{background:white;padding:18px;margin:14px 0;border:1px solid #ccd9e1;border-radius:10px}p,pre{white-space:pre-wrap;overflow-wrap:anywhere}input{width:100%}table{width:100%;border-collapse:collapse}td,th{text-align:left;padding:8px;border-bottom:1px solid #dce4e9}svg{width:100%;height:200px}.muted{color:#506677}.cards{display:flex;gap:12px;flex-wrap:wrap}.card{flex:1;min-width:230px;border:1px solid #a5bccb;padding:12px;border-radius:8px}button{padding:7px;margin:3px}#cursor{font-weight:600}
</style><h1 id="title"></h1><p id="identity" class="muted"></p><section><h2>Recorded water-side delivery</h2><p id="limitations"></p><p id="basis"></p></section>
<section><h2>Cooling history — kW</h2><p>Blue: plant delivered. Other curves: each chiller delivered. Gaps mean unavailable data. Command demand and modeled refrigerant cooling remain separate below.</p><svg id="plot" viewBox="0 0 1000 200"></svg><input id="time" type="range" min="0" value="0" step="1" aria-label="Recorded sample"><p id="cursor"></p><div id="phases"></div></section>
<section><h2>Evaporator path and chiller state at selected sample</h2><p id="paths"></p><div id="cards" class="cards"></div><p id="total"></p><p id="manual"></p></section>
<section><h2>Interpretation</h2><p>All views use the same run, activated configuration and committed cycle. The report is an engineering observation, not a hardware or external-controller acceptance PASS. It does not assert a design TR rating, master/slave sequencing contract, or validated flash-tank performance. Phase markers identify explicit software-test stimuli; they do not imply autonomous controller decisions.</p><p id="retention"></p></section>
<script id="data" type="application/json">{{{Json(model)}}}</script><script>
'use strict';const d=JSON.parse(document.getElementById('data').textContent), frames=d.frames, byId=id=>document.getElementById(id), ns='http://www.w3.org/2000/svg';
byId('title').textContent=d.ProjectName;byId('identity').textContent=`Run ${d.Generation}\nActivated-program SHA-256 ${d.ProgramSha256}`;byId('limitations').textContent=d.limitations;byId('basis').textContent='Configured reporting basis: '+(d.basis?JSON.stringify(d.basis):'UNCONFIGURED — delivered cooling unavailable');byId('retention').textContent=`Dropped frames ${d.DroppedFrames}; dropped events ${d.DroppedEvents}. Review samples.csv and events.csv for full provenance. This HTML reads no network resources.`;
const id=(...parts)=>parts.map(p=>encodeURIComponent(p).replace(/[!'()*]/g,c=>'%'+c.charCodeAt(0).toString(16).toUpperCase())).join('/'), good=v=>v&&v.Quality==='Good'&&v.Value!==null, val=v=>good(v)?Number(v.Value).toFixed(2):'unavailable'+(v?' ('+v.Quality+')':''), lookup=(f,key)=>f.values.find(v=>v.SignalId===key), delivered=(f,module,plant=false)=>lookup(f,plant?id('delivered','plant','kW'):id('delivered','module',module,'kW'));
byId('time').max=Math.max(0,frames.length-1);byId('time').value=frames.length-1;
const keys=[{id:'plant',plant:true},...d.modules.map(m=>({id:m.id,plant:false}))], colors=['#0077b6','#d36a13','#12856e','#9656b0'];const nums=frames.flatMap(f=>keys.map(k=>delivered(f,k.id,k.plant))).filter(good).map(v=>v.Value), lo=Math.min(0,...nums),hi=Math.max(1,...nums), t0=frames[0].Seconds,t1=Math.max(t0+1,frames.at(-1).Seconds), x=t=>20+(t-t0)/(t1-t0)*960,y=v=>180-(v-lo)/Math.max(1,hi-lo)*160;
keys.forEach((key,k)=>{let points=[];const flush=()=>{if(points.length){const line=document.createElementNS(ns,'polyline');line.setAttribute('points',points.join(' '));line.setAttribute('fill','none');line.setAttribute('stroke',colors[k%colors.length]);line.setAttribute('stroke-width','2');byId('plot').appendChild(line);points=[];}};frames.forEach(f=>{const v=delivered(f,key.id,key.plant);if(good(v))points.push(x(f.Seconds)+','+y(v.Value));else flush();});flush();});
const marker=document.createElementNS(ns,'line');marker.setAttribute('y1','10');marker.setAttribute('y2','190');marker.setAttribute('stroke','#283b49');byId('plot').appendChild(marker);
const label=document.createElementNS(ns,'text');label.setAttribute('x','22');label.setAttribute('y','14');label.textContent=`${lo.toFixed(1)} to ${hi.toFixed(1)} kW`;byId('plot').appendChild(label);
function draw(){const f=frames[+byId('time').value], latest=d.phases.filter(p=>p.Seconds<=f.Seconds).at(-1);byId('cursor').textContent=`Cycle ${f.Cycle} · ${f.Seconds} s · ${latest?latest.Component+': '+latest.Detail:'No test phase marker'}`;marker.setAttribute('x1',x(f.Seconds));marker.setAttribute('x2',x(f.Seconds));byId('cards').replaceChildren();
d.modules.forEach(m=>{const card=document.createElement('div');card.className='card';const heading=document.createElement('h3');heading.textContent=m.name;card.appendChild(heading);const p=document.createElement('p');p.textContent=`Evaporator ${val(lookup(f,id('water',m.id,m.inlet,'temperature')))} → ${val(lookup(f,id('water',m.id,m.outlet,'temperature')))} °C\nThrough-flow ${val(lookup(f,id('water',m.id,m.inlet,'flow')))} kg/s\nDelivered ${val(delivered(f,m.id))} kW / ${val(lookup(f,id('delivered','module',m.id,'TR')))} TR`;card.appendChild(p);m.compressors.forEach(c=>{const p=document.createElement('p'), state=lookup(f,id('compressor',c.id,'state'));p.textContent=`${c.name}: ${good(state)?d.compressorStates[state.Value]:'unavailable'}; command ${val(lookup(f,id('compressor',c.id,'demand')))}%; modeled cooling ${val(lookup(f,id('energy',c.id,'cooling')))} kW`;card.appendChild(p);});byId('cards').appendChild(card);});
byId('total').textContent=`Plant delivered ${val(delivered(f,'plant',true))} kW / ${val(lookup(f,id('delivered','plant','TR')))} TR. Single series through-flow ${val(lookup(f,id('delivered','plant','series-flow')))} kg/s; never the sum of series module flows.`;
const manual=f.values.filter(v=>v.ManualOwner);byId('manual').textContent=manual.length?'Manual input context (not proof of direct causation): '+manual.map(v=>v.SignalId+' by '+v.ManualOwner).join('; '):'No direct manual claims recorded at this sample.';
byId('paths').textContent=d.connections.filter(c=>d.modules.some(m=>m.id===c.target.moduleId&&m.inlet===c.target.portName)).map(c=>c.source.moduleId+'/'+c.source.portName+' → '+c.target.moduleId+'/'+c.target.portName).join('\n');}
d.phases.forEach(p=>{const b=document.createElement('button');b.textContent=p.Component;b.onclick=()=>{const n=frames.findIndex(f=>f.Seconds>=p.Seconds);byId('time').value=n<0?frames.length-1:n;draw();};byId('phases').appendChild(b);});byId('time').oninput=draw;draw();
</script></html>
""";
    }
}
