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
            string root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "tweak"));
            File.WriteAllLines(Path.Combine(root, "tweak", "sim3d.twk"), new[]
            {
                "; mission constants",
                "[General Miss]",
                "Ctrl0_Value=3.9",
                "Ctrl2_Value=0.2",
                "[Riot Miss]",
                "Ctrl0_Value=-2.9",
            });
            string saved = GameFiles.Root;
            GameFiles.Root = root;
            try
            {
                // Load reads the file once per run, and a city loaded by an earlier test has read it already.
                typeof(MissionTweaks).GetField("loaded", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
                MissionTweaks.Load();
                Assert.Equal(3, MissionTweaks.MaxEasy);
                Assert.Equal(-2, MissionTweaks.RiotEndMoney);
                Assert.Equal(13107 / 65536f, MissionTweaks.IntervalAdj);
                Assert.Equal(380f, MissionTweaks.EasyInterval);
            }
            finally
            {
                GameFiles.Root = saved;
                Directory.Delete(root, true);
            }
        }
    }
}
