using Xunit;

// Board stand-ins publish themselves in the machine-wide /dev/serial/by-id, and the app connects to the
// first board listed there: test classes run one after another so no two boards race for it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
