/*
 * Serves register requests for one server-mode channel of the active plant generation, mapping
 * each unit id to either an I/O instance or a compressor. The constructor validates the program
 * and routes, claims each compressor, opens an adapter session per I/O target and seeds its
 * outputs. Process decodes function codes 3, 6 and 16 and passes them to Read or Write, turning
 * thrown exceptions into exception replies. I/O targets keep a 42-word register image plus a
 * simulated stepper position that is advanced on every read and write, while compressor targets
 * delegate to a per-device handler. Dispose releases the claims and disconnects the sessions, and
 * it also runs when construction fails.
 */
using System.Buffers.Binary;
using TelteRex.Models;
namespace TelteRex.Services;
public sealed class ModularNativeRegisterSession : INativeRegisterSession, IDisposable
{
    public const string WriterPrefix = "native-io:"; readonly ScopedPlantRuntimeService _runtime; readonly Guid _generation;
    readonly Guid _session=Guid.NewGuid(); readonly Dictionary<byte,ModularEndpointRoute> _routes; readonly ProjectPlantProgramDefinition _program;
    /// <summary>
    /// Per-target state keyed by route TargetId: the adapter handle and last accepted batch
    /// sequence for I/O targets, every offset written so far, the compressor handler, the I/O
    /// register image, and the stepper's last update time and position.
    /// </summary>
    readonly Dictionary<string,ScopedIoAdapterHandle> _ioHandles=new(); readonly Dictionary<string,long> _sequences=new();
    readonly Dictionary<string,HashSet<int>> _written=new(); readonly Dictionary<string,ModularNativeVtxDevice> _vtx=new();
    readonly Dictionary<string,ushort[]> _ioRegisters=new(); readonly Dictionary<string,(DateTime At,double Moved)> _ioMotion=new();
    /// <summary>
    /// _anchor is the construction time; batch time offsets for later I/O writes are measured from
    /// it.
    /// </summary>
    readonly ModularNativeTemperatureCurve _temperatureProfile; bool _disposed; readonly DateTime _anchor;
    public string ChannelId { get; }
    public long Requests { get; private set; }
    public long Rejected { get; private set; }
    public string LastRequest { get; private set; } = "No controller request.";
    public ModularNativeRegisterSession(ScopedPlantRuntimeService runtime,Guid generation,string channelId,DateTime time,ModularNativeTemperatureCurve temperatureProfile)
    {
        _runtime=runtime; _generation=generation; ChannelId=channelId;_anchor=time;_temperatureProfile=temperatureProfile;
        _program=runtime.CaptureProgram()??throw new InvalidOperationException("Activate a modular project first.");
        if(runtime.ActiveGeneration!=generation)throw new InvalidOperationException("Stale native generation.");
        // Single throws if the channel id is missing or duplicated in the program.
        if(_program.Communication.Channels.Single(channel=>channel.Id==channelId).Mode!=ProtocolChannelMode.Server)throw new InvalidOperationException("Native emulation requires server mode.");
        // ToDictionary throws if two routes share a unit id, so each unit maps to exactly one
        // target.
        _routes=runtime.CaptureEquipment(generation).Routes.Where(route=>route.ChannelId==channelId).ToDictionary(route=>(byte)route.UnitId); if(_routes.Count==0)throw new InvalidOperationException("Assign devices to this channel first.");
        foreach(var route in _routes.Values)
        {
            if(route.TargetKind==ModularEndpointTargetKind.Io)
            {
                var io=_program.IoInstances.Single(item=>item.Id==route.TargetId);
                // An I/O target is accepted only when at least one AO or DO point names this
                // session's writer as its observation writer.
                if(!io.Points.Any(point=>point.Type is "AO" or "DO" && point.ObservationWriterId==WriterPrefix+io.Id))throw new InvalidOperationException("Prepare native I/O ownership in the draft before activation.");
            }
            else
            {
                var compressor=runtime.CaptureCompressors(generation).SingleOrDefault(item=>item.DeviceId==route.TargetId);
                if(route.ProfileId!="quavodor.compressor.vt"|| compressor is null || compressor.CommandSources.ContainsKey("DemandPercent"))throw new InvalidOperationException("Native VTX preview requires an attached behavior and unbound demand commands.");
            }
        }
        // All validation has passed; from here any failure disposes whatever was already claimed
        // or opened before rethrowing.
        try {
            foreach(var route in _routes.Values)
            {
                _written.Add(route.TargetId,[]);
                if(route.TargetKind==ModularEndpointTargetKind.Equipment)
                {
                    var module=_program.Modules.Single(item=>item.Equipment.Any(device=>device.StableId==route.TargetId));
                    _vtx.Add(route.TargetId,new ModularNativeVtxDevice(module.CompressorBehaviors[route.TargetId],module.Equipment.Single(device=>device.StableId==route.TargetId)));
                    runtime.ClaimNativeCompressor(generation,route.TargetId,_session,ChannelId);continue;
                }
                // Words 39 and 40 feed the stepper rate in AdvanceIoStepper, with 40 as the
                // divisor, so their defaults are nonzero.
                var registers=new ushort[42];registers[24]=1;registers[37]=250;registers[38]=30;registers[39]=50;registers[40]=6000;registers[41]=6600;_ioRegisters.Add(route.TargetId,registers);
                _ioMotion.Add(route.TargetId,(time,0));
                var writer=WriterPrefix+route.TargetId;
                var existing=runtime.CaptureAdapters(generation).SingleOrDefault(a=>a.Handle.WriterId==writer);
                if(existing?.Connected==true)throw new InvalidOperationException("Stop this I/O writer before starting its native channel.");
                // A disconnected earlier session for the same writer is reopened by passing its
                // session id; a connected one was refused above.
                var opened=runtime.OpenAdapterSession(generation,writer,SystemPointValueSource.ExternalProtocol,new(TimeSpan.Zero,time),existing?.Handle.SessionId);if(!opened.Accepted)throw new InvalidOperationException(opened.Message);
                _ioHandles.Add(route.TargetId,opened.Handle);_sequences.Add(route.TargetId,0);
                var defaults=_program.IoInstances.Single(io=>io.Id==route.TargetId).Points.Where(p=>p.Type is "AO" or "DO").Select(p=>new ScopedIoInputSample(new(route.TargetId,p.Type,p.Index),p.Type=="DO"?(object)false:0d,SystemPointQuality.Good)).ToArray();
                // The seed batch of AO 0 and DO false takes sequence 1, so the first write submits
                // sequence 2.
                var result=runtime.SubmitAdapterBatch(opened.Handle,1,TimeSpan.Zero,defaults);if(!result.Accepted)throw new InvalidOperationException(result.Message);_sequences[route.TargetId]=1;
            }
        } catch { Dispose(); throw; }
    }
    public bool HasUnit(byte unit)=>_routes.ContainsKey(unit);
    public byte[] Process(byte unit,ReadOnlySpan<byte> pdu,DateTime time)
    {
        // An empty PDU is treated as function 0; an exception reply is the function with its high
        // bit set followed by the code.
        Requests++;var function=pdu.Length>0?pdu[0]:(byte)0;byte[] Exception(byte code){Rejected++;LastRequest=$"Unit {unit} / FC {function}: exception {code}";return [(byte)(function|0x80),code];}
        // Stale or disposed sessions answer code 4, unknown units code 11, and PDUs shorter than
        // five bytes code 3.
        if(_disposed||_runtime.ActiveGeneration!=_generation)return Exception(4);if(!_routes.TryGetValue(unit,out var route))return Exception(11);if(pdu.Length<5)return Exception(3);
        // Bytes 3-4 hold the word count for FC 3 and FC 16 but the value itself for FC 6.
        var offset=BinaryPrimitives.ReadUInt16BigEndian(pdu[1..]);var second=BinaryPrimitives.ReadUInt16BigEndian(pdu[3..]);
        // Inside this try, address exceptions become code 2, ArgumentException code 3 and
        // InvalidOperationException code 4.
        try{if(function==3){
            // Example: offset 10 with count 2 gives a six-byte reply of 3, byte count 4, then two
            // big-endian words.
            if(pdu.Length!=5||second<1||second>125||offset+second>65536)return Exception(3);var result=new byte[2+second*2];result[0]=3;result[1]=(byte)(second*2);
            // Control values or the compressor snapshot are captured once, so all words in one
            // read come from the same snapshot.
            var values=route.TargetKind==ModularEndpointTargetKind.Io?_runtime.CaptureControls(_generation).Select(c=>c.Effective).ToDictionary(o=>o.Source.Reference):null;
            var compressor=route.TargetKind==ModularEndpointTargetKind.Equipment?_runtime.CaptureCompressors(_generation).Single(c=>c.DeviceId==route.TargetId):null;
            for(var i=0;i<second;i++)BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(2+i*2),Read(route,offset+i,values,compressor,time));
            LastRequest=$"Unit {unit} / FC 3 / offset {offset} / {second} word(s): read";return result;
        }
        // Example: FC 16 writing two words needs a PDU of exactly 10 bytes with a byte count of 4
        // in byte 5.
        if(function is not 6 and not 16)return Exception(1);var count=function==6?1:second;if(count<1||count>123||offset+count>65536||function==6&&pdu.Length!=5||function==16&&(pdu.Length!=6+2*count||pdu[5]!=2*count))return Exception(3);
        // The reply echoes the first five bytes: function, offset, and the written value (FC 6) or
        // word count (FC 16).
        var once=new ushort[count];for(var i=0;i<count;i++)once[i]=function==6?second:BinaryPrimitives.ReadUInt16BigEndian(pdu[(6+i*2)..]);Write(route,offset,once,time);LastRequest=$"Unit {unit} / FC {function} / offset {offset} / {count} word(s): accepted";return pdu[..5].ToArray();
        }catch(ModularNativeAddressException){return Exception(2);}catch(ArgumentException){return Exception(3);}catch(InvalidOperationException){return Exception(4);}
    }
    ushort Read(ModularEndpointRoute route,int offset,Dictionary<ProjectIoPointReference,ScopedIoPointObservation>? values,ModularCompressorSnapshot? compressor,DateTime time)
    {
        // Compressor handlers use 1-based holding-register numbers, so offset 0 becomes 40001.
        if(route.TargetKind==ModularEndpointTargetKind.Equipment)return _vtx[route.TargetId].Read(offset+40001,compressor,time);
        // The stepper is advanced first so word 15 holds the position at the request time.
        if(offset<0||offset>=42)throw new ModularNativeAddressException();AdvanceIoStepper(route.TargetId,time);var points=IoPoints(route.TargetId,offset).ToArray();var raw=_ioRegisters[route.TargetId][offset];
        // Temperature words with no mapped point answer an encoded 25 through the selected curve.
        if(points.Length==0&&offset is>=16 and <=23)return ModularNativeTemperatureCodec.Encode(25,_temperatureProfile);
        foreach(var (point,codec,bit) in points)
        {
            if(values?.TryGetValue(point,out var observed)!=true||observed.Quality!=SystemPointQuality.Good||observed.Value is null)
            {
                // Output words 0-13 never written fall back to the register image; any other
                // missing or non-Good value fails the read with code 4.
                if(offset<=13 && !_written[route.TargetId].Contains(offset))continue;throw new InvalidOperationException("I/O value unavailable.");
            }
            // The current raw word is passed in so that several bit points sharing one word are
            // folded into it in turn.
            raw=codec=="CelsiusToRawPolynomial"?ModularNativeTemperatureCodec.Encode(Convert.ToDouble(observed.Value),_temperatureProfile):NamedPointRegisterCodec.Encode(Convert.ToDouble(observed.Value),codec,bit,raw,IoTemperatureProfile.LegacyPolynomial);
        }
        return raw;
    }
    void Write(ModularEndpointRoute route,int start,ushort[] values,DateTime time)
    {
        if(route.TargetKind==ModularEndpointTargetKind.Equipment)
        {
            var before=_runtime.CaptureCompressors(_generation).Single(c=>c.DeviceId==route.TargetId);var device=_vtx[route.TargetId];
            device.ProtectionWrite=(address,value)=>_runtime.WriteDshProtection(_generation,route.TargetId,address,value);
            // Every word is validated before any runtime write or commit, so one rejected word
            // leaves the whole request without effect.
            for(var i=0;i<values.Length;i++)device.ValidateWrite(start+i+40001,values[i],time,before.CommandSources.ContainsKey("InterlockClosed"));
            double? demand=null;bool? emergencyStop=null;
            // Example: offset 3902 (register 43903) holding 555 sets demand to 55.5, and offset
            // 7499 holding 0 requests an emergency stop.
            for(var i=0;i<values.Length;i++){if(start+i==3902)demand=values[i]/10d;if(start+i==7499)emergencyStop=values[i]==0;}
            if(demand.HasValue||emergencyStop.HasValue)_runtime.WriteNativeCompressor(_generation,route.TargetId,_session,demand,emergencyStop,time);
            // Commits follow the runtime write, so the handler's state changes only once the
            // runtime call has returned.
            for(var i=0;i<values.Length;i++)device.CommitWrite(start+i+40001,values[i],time);
        }
        else
        {
            var points=new List<ScopedIoInputSample>();
            for(var i=0;i<values.Length;i++)
            {
                // I/O writes are limited to words 0-14 and 38-41; words 15-37 are read-only.
                var register=start+i;if(register is <0 or >14 and not (>=38 and <=41))throw new ModularNativeAddressException();
                // Word 14 accepts 0-1000 or 65535, and words 39-41 reject zero because 39 and 40
                // scale and divide the stepper rate.
                if((register==14&&values[i]>1000&&values[i]!=65535)||(register is 39 or 40 or 41 && values[i]==0))throw new ArgumentException("Invalid stepper configuration.");
                if(register<14)
                {
                    // Raw limits: words 0-11 up to 920, word 12 up to 255 and word 13 up to 15.
                    var ids=IoPoints(route.TargetId,register).ToArray();if((register<12&&values[i]>920)||(register==12&&values[i]>255)||(register==13&&values[i]>15))throw new ArgumentException("I/O raw value out of range.");
                    foreach(var (point,codec,bit) in ids)
                    {
                        var definition=_program.IoInstances.Single(io=>io.Id==route.TargetId).Points.Single(p=>p.Type==point.Type&&p.Index==point.Index);
                        // Only points owned by this session's writer as external observations can
                        // be written; any other mapped point rejects the address.
                        if(definition.Role!=ProjectIoPointRole.ExternalObservation||definition.ObservationWriterId!=WriterPrefix+route.TargetId)throw new ModularNativeAddressException();
                        var value=NamedPointRegisterCodec.Decode(values[i],codec,bit,IoTemperatureProfile.LegacyPolynomial);
                        points.Add(new(point,point.Type=="DO"?(object)(value!=0d):value,SystemPointQuality.Good));
                    }
                }
            }
            if(points.Count>0)
            {
                // The sequence is bumped only after the batch is accepted, so a rejected batch
                // reuses the same number next time.
                var result=_runtime.SubmitAdapterBatch(_ioHandles[route.TargetId],_sequences[route.TargetId]+1,time-_anchor,points);if(!result.Accepted)throw new InvalidOperationException(result.Message);_sequences[route.TargetId]++;
            }
            // Motion is advanced under the old command before the new words are stored, so elapsed
            // time is charged to the previous target.
            AdvanceIoStepper(route.TargetId,time);
            for(var i=0;i<values.Length;i++)_ioRegisters[route.TargetId][start+i]=values[i];
        }
        // Offsets are marked written for both target kinds, which lets Read trust the image for
        // words 0-13.
        for(var i=0;i<values.Length;i++)_written[route.TargetId].Add(start+i);
    }
    /// <summary>
    /// Word 14 is the target position, with 65535 meaning 0, and word 15 the rounded current one.
    /// Example with the defaults: 3 s toward 500 from 0 allows 3*50*1000/6000 = 25, so word 15
    /// becomes 25.
    /// </summary>
    void AdvanceIoStepper(string id,DateTime time){var (at,moved)=_ioMotion[id];var registers=_ioRegisters[id];var commanded=registers[14]==65535?0:registers[14];var max=Math.Max(0,(time-at).TotalSeconds)*registers[39]*1000/registers[40];moved+=Math.Clamp(commanded-moved,-max,max);registers[15]=(ushort)Math.Round(moved);_ioMotion[id]=(time,moved);}
    IEnumerable<(ProjectIoPointReference Point,string Codec,int? Bit)> IoPoints(string id,int offset)
    {
        foreach(var point in _program.IoInstances.Single(io=>io.Id==id).Points)
        {
            // Example: DO index 10 maps to word 12 + 9/8 = 13, bit 9 % 8 = 1.
            var map=point.Type switch{"AO"=>(offset:point.Index-1,codec:"PercentToRaw920",bit:(int?)null,unit:"percent"),"DO"=>(offset:12+(point.Index-1)/8,codec:"Bit",bit:(int?)((point.Index-1)%8),unit:"boolean"),
            "TI"=>(offset:16+point.Index-1,codec:"CelsiusToRawPolynomial",bit:(int?)null,unit:"degC"),"AI"=>(offset:25+point.Index-1,codec:"EngineeringToRawLinear",bit:(int?)null,unit:"percent"),"DI"=>(offset:33+(point.Index-1)/8,codec:"Bit",bit:(int?)((point.Index-1)%8),unit:"boolean"),_=>(offset:-1,codec:"",bit:(int?)null,unit:"")};
            // A point answers at an offset only when its unit matches the codec's expected unit;
            // without a selected curve TI points are never mapped, so temperature words
            // fall back to the fixed value.
            if(map.offset==offset&&map.unit==point.UnitId&&!(point.Type=="TI"&&_temperatureProfile==ModularNativeTemperatureCurve.Unspecified))yield return (new(id,point.Type,point.Index),map.codec,map.bit);
        }
    }
    public void Dispose()
    {
        // Repeat calls return at once; the disconnect time is the simulation clock, or the anchor
        // when that has no value.
        if(_disposed)return;_disposed=true;var now=_runtime.Snapshot.SimulationTimestampUtc??_anchor;
        foreach(var route in _routes.Values)if(route.TargetKind==ModularEndpointTargetKind.Equipment)_runtime.InvalidateNativeCompressor(_generation,route.TargetId,_session);
        foreach(var handle in _ioHandles.Values)
        {
            // Adapters are disconnected only while this generation is still active.
            var state=_runtime.ActiveGeneration==_generation?_runtime.CaptureAdapters(_generation).Single(a=>a.Handle==handle):null;
            // The latest of now, the last sample and the last event is used, so the disconnect is
            // never stamped before earlier activity.
            if(state is not null)_runtime.DisconnectAdapter(handle,new[]{now,state.LastSampleUtc??_anchor,state.LastEventUtc}.Max(),"Native channel stopped.");
        }
    }
}
