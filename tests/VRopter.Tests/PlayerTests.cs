using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace VRopter.Tests
{
    public class PlayerTests
    {
        [Fact]
        public async Task RunsFramesPrintsTheScreenAndQuits()
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process player = Process.Start(start);
            player.StandardInput.Write("frames 2\nscreen\nquit\n");
            player.StandardInput.Close();
            Task<string> error = player.StandardError.ReadToEndAsync();
            string output = await player.StandardOutput.ReadToEndAsync();
            await player.WaitForExitAsync();
            Assert.True(player.ExitCode == 0, await error);
            Assert.Contains("roots:", output);
        }
    }
}
