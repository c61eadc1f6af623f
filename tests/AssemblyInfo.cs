using Xunit;

// The tests run one at a time: the simulator's rate loops spin on the CPU, and socket tests
// waiting on the thread pool would otherwise time out beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
