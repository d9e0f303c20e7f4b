/*
 * Checks that MissionTweaks.Load reads tweak/sim3d.twk from a temporary game folder section by
 * section and turns its values into the static tweak fields. Through reflection the test saves the
 * private loaded flag and the fields it changes, then clears the flag so Load reads again. In
 * finally it puts all of them back for the tests that run later.
 */
using System.IO;
using System.Reflection;
using VRopter.Missions;
using Xunit;

namespace VRopter.Tests
{
    public class MissionTweaksTests
    {
        [Fact]
        public void ReadsSim3dTwkOverTheDefaults()
        {
            using var game = new GameFolder();
            Directory.CreateDirectory(Path.Combine(game.Root, "tweak"));
            File.WriteAllLines(Path.Combine(game.Root, "tweak", "sim3d.twk"), new[]
            {
                "; mission constants",
                "[General Miss]",
                "Ctrl0_Value=3.9",
                "Ctrl2_Value=0.2",
                "[Riot Miss]",
                "Ctrl0_Value=-2.9",
            });
            // Load reads the file once a run: a city loaded by an earlier test may have read it, and
            // the values read here are put back for the tests after.
            FieldInfo loaded = typeof(MissionTweaks).GetField("loaded", BindingFlags.Static | BindingFlags.NonPublic);
            var (maxEasy, intervalAdj, riotEndMoney, wasLoaded) = (MissionTweaks.MaxEasy, MissionTweaks.IntervalAdj, MissionTweaks.RiotEndMoney, loaded.GetValue(null));
            // With the flag false, Load reads the file written above and does not keep values from
            // an earlier read.
            loaded.SetValue(null, false);
            try
            {
                MissionTweaks.Load();
                // 3.9 is asserted as 3 and -2.9 as -2, so the reading truncates toward zero.
                Assert.Equal(3, MissionTweaks.MaxEasy);
                Assert.Equal(-2, MissionTweaks.RiotEndMoney);
                // 0.2 × 65536 = 13107.2, and the asserted 13107 / 65536 shows that the fraction is
                // truncated to a sixteenth-bit step.
                Assert.Equal(13107 / 65536f, MissionTweaks.IntervalAdj);
                Assert.Equal(380f, MissionTweaks.EasyInterval);
            }
            finally
            {
                (MissionTweaks.MaxEasy, MissionTweaks.IntervalAdj, MissionTweaks.RiotEndMoney) = (maxEasy, intervalAdj, riotEndMoney);
                loaded.SetValue(null, wasLoaded);
            }
        }
    }
}
