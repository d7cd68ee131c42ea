using System;
using System.IO;
using Xunit;

// Mono 6.8 now and then crashes the test host when test classes run side by side (assemblies
// loading on several threads at once), so the tests run one after another; that also keeps apart
// the tests that set HOME for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncTests
{
    /// <summary>
    /// Mono keeps HKLM under $MONO_REGISTRY_PATH (else /etc/mono/registry) and reads the variable
    /// once per process, so it is pointed at a temporary folder before any test runs. A test that
    /// writes HKLM deletes its keys and then the folder.
    /// </summary>
    internal static class TestRegistry
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "synctests-registry-" + Guid.NewGuid().ToString("N"));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTemporaryMachineRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
