using Xunit;

// The services keep static state (translator credentials, crypto values) and show forms on the
// test thread, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
