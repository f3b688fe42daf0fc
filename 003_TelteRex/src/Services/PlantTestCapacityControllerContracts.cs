/*
 * A capacity controller can be read directly or leased per run ID; the disposable lease submits
 * sequenced requests stamped with simulation time, renews, and returns a readback on release.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public interface IPlantTestCapacityController
{
    PlantTestCapacityControllerIdentity Identity { get; }
    PlantTestCapacityReadback Read();
    IPlantTestCapacityLease Acquire(string runId);
}

public interface IPlantTestCapacityLease : IDisposable
{
    void Submit(PlantTestCapacityRequest request, long sequence, DateTime simulationUtc);
    void Renew(DateTime simulationUtc);
    PlantTestCapacityReadback Read();
    PlantTestCapacityReadback Release(string reason);
}
