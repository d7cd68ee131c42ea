using Xunit;

// Mono 6.8 now and then crashes the test host when test classes run side by side (assemblies
// loading on several threads at once), so the tests run one after another; that also keeps apart
// the tests that set HOME for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
