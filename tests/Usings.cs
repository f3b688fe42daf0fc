global using Xunit;

// The tools share process-wide state (the fault-injection bus, loopback ports, the working
// directory), so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
