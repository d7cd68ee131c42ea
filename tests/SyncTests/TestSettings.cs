using Xunit;

// Mono 6.8 now and then crashes the test host when test classes run side by side (assemblies
// loading on several threads at once), so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
