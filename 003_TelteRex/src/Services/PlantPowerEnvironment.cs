/*
 * Simulates each target's supply over time from its power profile. Update takes the current time
 * and the set of targets with a grid outage, drains or recharges backup hold-up, starts boot
 * timers, latches restart requirements and returns one supply state per target. Acknowledge clears
 * a latched restart once the grid is back, and a target communicates only when its whole upstream
 * adapter chain does.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Deterministic physical supply manifest. It never accesses endpoints, controller I/O or facility geometry.</summary>
internal sealed class PlantPowerEnvironment
{
    private readonly Dictionary<string,State> _states;
    private double _previous;

    public PlantPowerEnvironment(IEnumerable<EquipmentPowerProfile> profiles,double now=0){
        _states=profiles.ToDictionary(p=>p.TargetId,p=>new State(p));
        _previous=now;
    }

    public void Acknowledge(string target){
        if(_states.TryGetValue(target,out var state)&&state.Grid)state.Restart=false;
    }

    public IReadOnlyList<EquipmentSupplyState> Update(double now,IReadOnlySet<string> outages){
        double elapsed=Math.Max(0,now-_previous);_previous=now;
        var current=new List<EquipmentSupplyState>();
        foreach(var(id,state)in _states){
            var p=state.Profile;
            if(!state.Grid)state.Remaining=Math.Max(0,state.Remaining-elapsed);
            else if(p.Backup!=BackupSupplyKind.None)state.Remaining=Math.Min(p.HoldUpSeconds,state.Remaining+(p.RechargeSeconds==0?p.HoldUpSeconds:elapsed*p.HoldUpSeconds/p.RechargeSeconds));
            bool grid=!outages.Contains(id);bool backup=state.Grid||state.Remaining>0;bool powered=grid||state.Remaining>0;
            // The boot timer restarts when power returns after a full loss.
            if((!state.Powered||!backup)&&powered){
                state.BootUntil=now+p.BootSeconds;
            }
            if(!grid&&!(p.OperatingPowerOnBackup&&powered)&&p.RequireRestartAcknowledgement)state.Restart=true;
            var comms=grid||p.OperatingPowerOnBackup&&powered;
            state.Grid=grid;state.Powered=powered;
            double boot=Math.Max(0,state.BootUntil-now);
            bool operating=comms&&boot==0&&!state.Restart;
            current.Add(new(id,grid,powered,powered&&boot==0,operating,state.Restart,state.Remaining,boot,grid&&powered?p.ControllerPowerKw:0,!grid&&powered?p.ControllerPowerKw:0));
        }
        var byId=current.ToDictionary(s=>s.TargetId);
        // Walks the upstream gateway chain: the visited set turns a cycle into false, and an empty
        // id ends the chain.
        bool AdapterCommunicating(string id,HashSet<string> visited)=>visited.Add(id)&&byId.TryGetValue(id,out var device)&&device.Communicating&&_states[id].Profile is{UpstreamAdapterId:var gateway}&&(gateway.Length==0||AdapterCommunicating(gateway,visited));
        return current.Select(s=>s with{Communicating=AdapterCommunicating(s.TargetId,new())}).ToArray();
    }

    private sealed class State(EquipmentPowerProfile profile){
        public EquipmentPowerProfile Profile=profile;public double Remaining=profile.Backup==BackupSupplyKind.None?0:profile.HoldUpSeconds;
        public bool Grid=true,Powered=true,Restart;public double BootUntil;
    }
}
