/*
 * Checks that OriginalLanguage picks Japanese from a -lJapanese command-line switch or, with no
 * switch, from a Japanese LC_ALL locale, and that Japanese does not drive on the right. Each case
 * swaps the private command-line array held by Environment and resets the cached index to 0 so
 * that Index works the language out again. In finally the arguments, the index and LC_ALL are
 * written back.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using VRopter.World;
using Xunit;

namespace VRopter.Tests
{
    public class OriginalLanguageTests
    {
        /// <summary>
        /// setenv changes the C library's environment, where the locale lookup reads LC_ALL, and it
        /// needs libc to load.
        /// </summary>
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void JapaneseFromTheDashLSwitchOrTheLocaleDrivesOnTheLeft()
        {
            // The switch is read from Environment.GetCommandLineArgs(), which the runtime keeps in a private field.
            FieldInfo args = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo index = typeof(OriginalLanguage).GetField("index", BindingFlags.Static | BindingFlags.NonPublic);
            object savedArgs = args.GetValue(null);
            args.SetValue(null, new[] { "x", "-lJapanese" });
            // Set before the first assertion, so an index cached by an earlier test can't decide
            // the result.
            index.SetValue(null, 0);
            try
            {
                Assert.Equal(OriginalLanguage.Japanese, OriginalLanguage.Index);
                Assert.False(OriginalLanguage.DrivesOnRight);

                // Without the switch, a Japanese locale picks Japanese too.
                args.SetValue(null, new[] { "x" });
                // The index is cleared again, so this second read has to use the locale and can't
                // reuse the Japanese from the switch.
                index.SetValue(null, 0);
                setenv("LC_ALL", "ja_JP.UTF-8", 1);
                Assert.Equal(OriginalLanguage.Japanese, OriginalLanguage.Index);
            }
            finally
            {
                setenv("LC_ALL", Environment.GetEnvironmentVariable("LC_ALL") ?? "", 1);
                args.SetValue(null, savedArgs);
                index.SetValue(null, 0);
            }
        }
    }
}
