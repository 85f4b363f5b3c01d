using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace EvnoRix.Tests
{
    public class ZlibAndLogFileTests
    {
        [Fact]
        public void CompressedStringInflatesBackWithHeaderAndBigEndianAdler32()
        {
            string text = string.Concat(Enumerable.Range(0, 1500).Select(i => "<n>" + i + "</n>"));
            byte[] zlib = Zlib.Compress(text);

            Assert.Equal(new byte[] { 0x78, 0x9C }, zlib.Take(2));
            string inflated;
            // DeflateStream reads raw deflate only, so skip the 2-byte zlib header and the 4-byte
            // Adler-32 trailer.
            using (var deflated = new MemoryStream(zlib, 2, zlib.Length - 6))
            using (var reader = new StreamReader(new DeflateStream(deflated, CompressionMode.Decompress), Encoding.ASCII))
            {
                inflated = reader.ReadToEnd();
            }
            Assert.Equal(text, inflated);

            uint a = 1, b = 0;
            foreach (byte x in Encoding.ASCII.GetBytes(text))
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            // The zlib trailer stores Adler-32 big-endian, high byte first.
            Assert.Equal(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, zlib.Skip(zlib.Length - 4));
        }

        [Fact]
        public void LogFileKeepsItsLastHalfWhenLargerThanTheLimit()
        {
            string path = Path.GetTempFileName();
            try
            {
                byte[] content = Enumerable.Range(0, 3 * 1024).Select(i => (byte)('a' + i % 26)).ToArray();
                File.WriteAllBytes(path, content);
                var log = new LogFile(path);

                // A 3072-byte file is not larger than a limit of 3 (KB), so it stays unchanged.
                log.TruncateIfLargerThan(3);
                Assert.Equal(content, File.ReadAllBytes(path));

                // At a limit of 2, only the last 1024 bytes remain, half the limit.
                log.TruncateIfLargerThan(2);
                Assert.Equal(content.Skip(2 * 1024).ToArray(), File.ReadAllBytes(path));

                log.LogLine("Connected to {0}", "srv");
                // The timestamp goes to hundredths, and either line ending is accepted.
                Assert.Matches(@"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d\d\] 0x[0-9A-F]{4} - Connected to srv\r?\n$", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
