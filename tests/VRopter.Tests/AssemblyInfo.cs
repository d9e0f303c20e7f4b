using System;
using System.IO;
using System.Runtime.CompilerServices;

// The tests share the static engine and process-wide settings, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VRopter.Tests
{
    static class TestSetup
    {
        /// <summary>Saved settings go to a folder of the test run's own, not the user's, deleted when the run ends.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            string prefs = Directory.CreateTempSubdirectory("vropter-prefs").FullName;
            StandIn.Engine.PersistentDataPath = prefs;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(prefs, true);
        }
    }
}
