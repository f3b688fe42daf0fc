/*
 * Checks that a portable fan project starts on loopback Modbus TCP servers and reports the right
 * fan power. Each channel gets a free local port. The project is written out, then opened, staged
 * and activated. Later checks run only if activation succeeds: fan counts survive a save and
 * reload, and three published power levels read back over TCP at the expected totals. Every check
 * adds to the same checks and failures lists, so the result passes only when no check failed.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    private static Phase8ValidationResult ValidatePortableFanPower(
        string path, string prefix)
    {
        var checks = new List<Phase8ValidationCheck>();
        var failures = new List<string>();
        var package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(
            File.ReadAllText(path), JsonOptions)!;
        Dictionary<string, int> ports = new(StringComparer.Ordinal);
        // Resetting every object's count to 1 means the later check for 5 can only pass if the
        // count is rebuilt from the plant topology rather than read from the file.
        foreach (var system in package.SystemModel.Objects) system.PhysicalMemberCount = 1;
        foreach (var channel in package.Protocol.Channels)
        {
            // Binding to port 0 lets the OS pick a free port. The listener is disposed at the end
            // of each iteration, so the port is released before the server tries to claim it.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            channel.Protocol = ProtocolKind.ModbusTcp;
            channel.Mode = ProtocolChannelMode.Server;
            channel.TransportSettings = new Dictionary<string, string>
            {["listenAddress"] = "127.0.0.1", ["port"] = port.ToString(), ["autoStart"] = "true"};
            ports[channel.Id] = port;
        }
        var file = prefix + "-isolated.quavodor";
        File.WriteAllText(file, JsonSerializer.Serialize(package, JsonOptions));
        using var environment = CreateEnvironment(null, false);
        var loaded = environment.Packages.OpenAsCompiledDraft(file);
        // Each step runs only if the one before it succeeded. If a step fails, the later steps
        // stay null, and the check below still collects the diagnostics from the steps that did
        // run.
        var staged = loaded.Succeeded ? environment.Packages.StageProtocolConfiguration(package.Protocol) : null;
        var active = staged?.Succeeded == true ? environment.Packages.ActivatePending() : null;
        Add(checks, failures, "Portable fan project loads and activates on isolated loopback endpoints", active?.Succeeded == true, $"open={loaded.Succeeded}; {active?.Message}; " +
            string.Join("; ", loaded.Diagnostics.Concat(staged?.Diagnostics ?? []).Concat(active?.Diagnostics ?? []).Select(d => d.Message)));
        if (active?.Succeeded == true)
        {
            environment.Graph.Pause();
            var fans = environment.Packages.PendingPackage.SystemModel.Objects.Where(o => o.Kind == SystemObjectKind.FanBank).ToArray();
            Add(checks, failures, "Legacy model restores physical fan counts from topology",
                fans.Length == 4 && fans.All(o => o.PhysicalMemberCount == 5),
                string.Join(", ", fans.Select(o => $"{o.Id}={o.PhysicalMemberCount}")));
            var saved = prefix + "-roundtrip.quavodor";
            var save = environment.Packages.Save(saved, environment.Packages.PendingPackage);
            var reopened = save.Succeeded ? environment.Packages.Load(saved, true) : null;
            var reopenedFans = reopened?.Package?.SystemModel.Objects.Where(o => o.Kind == SystemObjectKind.FanBank).ToArray() ?? [];
            Add(checks, failures, "Saved System model retains all physical fan counts", reopened?.Succeeded == true && reopenedFans.Length == 4 && reopenedFans.All(o => o.PhysicalMemberCount == 5),
                $"saved={save.Succeeded}; reloaded={reopened?.Succeeded}; counts={string.Join(',', reopenedFans.Select(o => o.PhysicalMemberCount))}");
            // These channels are opened by channel Id through the ports map filled above.
            var endpoints = package.Protocol.Endpoints.Where(e => e.Enabled && e.MapProfileId == "ebm-papst-fan-850rpm-v1").ToArray();
            foreach (var percent in new[] { 70.0, 97.0, 100.0 })
            {
                // Fan power follows the cube law scaled to 15. At 70% this gives 15 × 0.343 =
                // 5.145, so the expected total is 4 × 5.145 = 20.58 kW. Spread over twenty
                // readings, that is about 1029 W each. At 100% each reading is 3000 W, which is
                // exactly the per-register cap checked below.
                var expectedFan = 15.0 * Math.Pow(percent / 100.0, 3.0);
                foreach (var f in package.PlantTopology.FanBanks)
                    environment.SystemSignals.TryPublish(PlantSystemSignalIds.FanBankPower(f.Number), expectedFan, SystemPointQuality.Good, SystemPointValueSource.Simulation, "PortableFanPowerValidation", DateTime.UtcNow, false, out _);
                // Offsetting the cycle time by the percent gives each of the three cycles a
                // different, later timestamp.
                environment.Runtime.ExecuteCycle(DateTime.UtcNow.AddSeconds(percent));
                var watts = new List<ushort>();
                foreach (var endpoint in endpoints)
                {
                    using var client = new ModbusTcpClient();
                    client.Connect(new IPEndPoint(IPAddress.Loopback, ports[endpoint.ChannelId]), ModbusEndianness.BigEndian);
                    watts.Add(client.ReadInputRegisters<ushort>((int)endpoint.UnitId, 53287, 1)[0]);
                }
                // Each register holds watts, so values are divided by 1000 to compare in kW. The
                // total must be within 0.021 kW of the expected value.
                var readbackKw = watts.Sum(v => v / 1000.0);
                Add(checks, failures, $"Portable activation D027 TCP readback at {percent}% for all twenty fans",
                    watts.Count == 20 && Math.Abs(readbackKw - 4 * expectedFan) < 0.021 && watts.All(v => v <= 3000),
                    $"D027 watts=[{string.Join(',', watts)}]; total={readbackKw:0.###} kW; expected={4 * expectedFan:0.###} kW");
            }
        }
        return new Phase8ValidationResult { Passed=failures.Count==0, TimestampUtc=DateTime.UtcNow, SampleProjectPath=Path.GetFullPath(path), Checks=checks, Failures=failures };
    }
}
