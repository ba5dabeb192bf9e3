/*
 * Tests MESManager through its static members and through the program's entry point. Each test
 * gets its own temporary folder, and MESManager's TempDir is pointed at a "cache" subfolder inside
 * it. Tests write media files and sidecar files there, then check three things: the fingerprint
 * names GetHashFileName returns, the copies AssignMOM makes, and the paths the program writes for
 * each mode.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace MESManager.Tests
{
    // One class: MESManager.TempDir is static, and xunit runs the tests of a class one at a time.
    public class MESManagerTests : IDisposable
    {
        /// <summary>
        /// A new GUID folder is made per test, because xunit builds a fresh instance for every
        /// test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public MESManagerTests()
        {
            Directory.CreateDirectory(dir);
            // TempDir is reassigned in every constructor, so an earlier test that changed it, such
            // as setting it to null, does not leak into the next.
            MESManager.TempDir = Path.Combine(dir, "cache");
        }

        public void Dispose()
        {
            // Recursive delete also removes the cache folder filled by AssignMOM.
            Directory.Delete(dir, true);
        }

        private string Write(string name, byte[] data)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private string Write(string name, string text)
        {
            return Write(name, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// A fixed seed gives the same bytes on every run, so two calls with equal seeds produce
        /// identical file contents.
        /// </summary>
        private static byte[] Random(int size, int seed)
        {
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        private string Run(string media, string mode)
        {
            string output = Path.Combine(dir, mode + ".out");
            // Main takes one string[] parameter, so the argument array is wrapped as the single
            // element of the invoke array.
            typeof(MESManager).Assembly.EntryPoint.Invoke(null, new object[] { new[] { media, mode, output } });
            // The program's output file is read as UTF-16, which is Encoding.Unicode.
            return File.ReadAllText(output, Encoding.Unicode);
        }

        [Theory]
        [InlineData("mes", "MES")]
        [InlineData("mom", "MOM")]
        [InlineData("mesmom", "MES\nMOM")]
        [InlineData("mommes", "MOM\nMES")]
        public void ProgramWritesCachedPathsInModeOrder(string mode, string expected)
        {
            string media = Write("clip.ts", Random(5000, 1));
            MESManager.AssignMOM(Write("a.mom", "MOM"), Write("a.mes", "MES"), media);

            // One cached path per mode part, joined by '\n'; "mesmom" yields two paths, MES first.
            string[] paths = Run(media, mode).Split('\n');

            Assert.Equal(expected, string.Join("\n", Array.ConvertAll(paths, p => File.ReadAllText(p))));
        }

        [Fact]
        public void ProgramWritesNoPathWithoutEntryOrMediaFile()
        {
            string media = Write("clip.ts", Random(5000, 1));

            // Without a cache entry, both mode parts give empty strings, leaving only the
            // separator.
            Assert.Equal("\n", Run(media, "mesmom"));
            // A missing media file gives the same empty result.
            Assert.Equal("\n", Run(Path.Combine(dir, "missing.ts"), "mommes"));
        }

        [Fact]
        public void AssignMOMCopiesIntoFingerprintSubfolderAndOverwrites()
        {
            string media = Write("clip.pes", Random(5000, 2));
            MESManager.AssignMOM(Write("a.mom", "MOM1"), Write("a.mes", "MES1"), media);
            MESManager.AssignMOM(Write("b.mom", "MOM2"), Write("b.mes", "MES2"), media);

            string hash = MESManager.GetHashFileName(media);
            // Cache entries sit in a subfolder named by the first two hex characters of the
            // fingerprint.
            string folder = Path.Combine(dir, "cache", hash.Substring(0, 2));
            Assert.Equal("MOM2", File.ReadAllText(Path.Combine(folder, hash + ".mom")));
            Assert.Equal("MES2", File.ReadAllText(Path.Combine(folder, hash + ".mes")));
        }

        [Fact]
        public void FingerprintIsHashSpiFlagAndSize()
        {
            string media = Write("clip.ts", Random(5000, 3));
            string plain = MESManager.GetHashFileName(media);
            Write("clip.ts.spi", "spi");
            string withSpi = MESManager.GetHashFileName(media);

            // The fingerprint is 32 hex digits of hash, one digit for whether a .spi sidecar
            // exists, and the size zero-padded to 12 digits, so 5000 bytes gives 000000005000.
            Assert.Matches(new Regex("^[0-9a-f]{32}0000000005000$"), plain);
            Assert.Matches(new Regex("^[0-9a-f]{32}1000000005000$"), withSpi);
            // The .spi sidecar changes the hash digits too, not just the flag digit.
            Assert.NotEqual(plain.Substring(0, 32), withSpi.Substring(0, 32));
        }

        [Theory]
        [InlineData(".mui")]
        [InlineData(".mom")]
        public void SidecarsCountOnlyForPes(string sidecar)
        {
            // Both files use seed 4, so their contents are the same and only the extension
            // differs.
            string pes = Write("clip.pes", Random(5000, 4));
            string ts = Write("clip.ts", Random(5000, 4));
            string pesBefore = MESManager.GetHashFileName(pes);
            string tsBefore = MESManager.GetHashFileName(ts);
            Write("clip.pes" + sidecar, "side");
            Write("clip.ts" + sidecar, "side");

            Assert.NotEqual(pesBefore, MESManager.GetHashFileName(pes));
            Assert.Equal(tsBefore, MESManager.GetHashFileName(ts));
        }

        [Fact]
        public void LargeFilesAreSampledUnlessIes()
        {
            // 2 MiB plus 100 bytes is 2097252 bytes.
            byte[] data = Random(2 * 1048576 + 100, 5);
            string ies = Write("big.ies", data);
            string ts = Write("big.ts", data);
            string iesBefore = MESManager.GetHashFileName(ies);
            string tsBefore = MESManager.GetHashFileName(ts);

            // Offset 48 KiB lies between the first and second sampled blocks.
            data[48 * 1024] ^= 0xff;
            // Rewriting keeps the size, so only the hash part of the fingerprint can change.
            Write("big.ies", data);
            Write("big.ts", data);
            Assert.NotEqual(iesBefore, MESManager.GetHashFileName(ies));
            Assert.Equal(tsBefore, MESManager.GetHashFileName(ts));

            // The last 32 KiB are sampled.
            data[data.Length - 10] ^= 0xff;
            Write("big.ts", data);
            Assert.NotEqual(tsBefore, MESManager.GetHashFileName(ts));
        }

        [Fact]
        public void GetFileNameRejectsNullBlankAndMissing()
        {
            // GetFileName returns null rather than throwing on a null path, a blank path or a
            // missing file.
            Assert.Null(MESManager.GetFileName(null, "mes"));
            Assert.Null(MESManager.GetFileName("  ", "mes"));
            Assert.Null(MESManager.GetFileName(Path.Combine(dir, "missing.ts"), "mes"));
        }

        [Fact]
        public void NullTempDirRestoresDefaultFolder()
        {
            // Assigning null makes the getter return a folder under the roaming AppData path, and
            // that folder exists afterwards.
            MESManager.TempDir = null;

            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), MESManager.TempDir);
            Assert.True(Directory.Exists(MESManager.TempDir));
        }
    }
}
