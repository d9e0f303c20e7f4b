using System.IO;
using System.Linq;
using VRopter.Menus;
using Xunit;

namespace VRopter.Tests
{
    public class CityFileCheckTests
    {
        [Fact]
        public void AcceptsACityAndRefusesATruncatedCopy()
        {
            // FORM, size 4 + (8 + 4) + (8 + 2) = 26, SCDH, then two chunks.
            byte[] city = Bytes("FORM").Concat(new byte[] { 0, 0, 0, 26 }).Concat(Bytes("SCDH"))
                .Concat(Bytes("MISC")).Concat(new byte[] { 0, 0, 0, 4, 1, 2, 3, 4 })
                .Concat(Bytes("ALTM")).Concat(new byte[] { 0, 0, 0, 2, 5, 6 }).ToArray();
            string folder = Directory.CreateTempSubdirectory().FullName;
            string good = Path.Combine(folder, "good.sc2"), cut = Path.Combine(folder, "cut.sc2");
            File.WriteAllBytes(good, city);
            File.WriteAllBytes(cut, city[..^1]);

            Assert.True(CityFileCheck.IsCity(good));
            Assert.False(CityFileCheck.IsCity(cut));
            Directory.Delete(folder, true);
        }

        static byte[] Bytes(string tag) => System.Text.Encoding.ASCII.GetBytes(tag);
    }
}
