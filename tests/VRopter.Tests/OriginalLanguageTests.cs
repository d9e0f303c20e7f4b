using System;
using System.Reflection;
using VRopter.World;
using Xunit;

namespace VRopter.Tests
{
    public class OriginalLanguageTests
    {
        [Fact]
        public void DashLSwitchPicksJapaneseWhichDrivesOnTheLeft()
        {
            // The switch is read from Environment.GetCommandLineArgs(), which the runtime keeps in a private field.
            FieldInfo args = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo index = typeof(OriginalLanguage).GetField("index", BindingFlags.Static | BindingFlags.NonPublic);
            object savedArgs = args.GetValue(null);
            args.SetValue(null, new[] { "x", "-lJapanese" });
            index.SetValue(null, 0);
            try
            {
                Assert.Equal(OriginalLanguage.Japanese, OriginalLanguage.Index);
                Assert.False(OriginalLanguage.DrivesOnRight);
            }
            finally
            {
                args.SetValue(null, savedArgs);
                index.SetValue(null, 0);
            }
        }
    }
}
