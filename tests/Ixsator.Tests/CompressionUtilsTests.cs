/*
 * Checks that CompressionUtils zips a map of names to bytes and unzips it back to the same map,
 * both through byte arrays and through a caller's stream, which must stay open afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixsator.OnlineTender.Compression;
using Xunit;

namespace Ixsator.Tests
{
    public class CompressionUtilsTests
    {
        /// <summary>
        /// There are two entries, a text file and a binary file under a subdirectory, so the round
        /// trip is checked on a name with a slash and on raw bytes up to 255.
        /// </summary>
        static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>
        {
            { "a.txt", Encoding.UTF8.GetBytes("first") },
            { "dir/b.bin", new byte[] { 0, 1, 2, 255 } }
        };

        static void AssertSameFiles(IDictionary<string, byte[]> actual)
        {
            // Both key lists are sorted, so the check does not depend on the order in which
            // extracted entries come back.
            Assert.Equal(Files.Keys.OrderBy(k => k), actual.Keys.OrderBy(k => k));
            foreach (var file in Files) Assert.Equal(file.Value, actual[file.Key]);
        }

        [Fact]
        public void ByteArrayRoundTrip()
        {
            AssertSameFiles(CompressionUtils.ExtractZip(CompressionUtils.CreateZip(Files)));
        }

        [Fact]
        public void StreamRoundTripLeavesCallersStreamOpen()
        {
            var stream = new MemoryStream();
            CompressionUtils.CreateZip(Files, stream);
            Assert.True(stream.CanWrite);
            // Rewinds the stream so that ExtractZip reads from the first byte that CreateZip
            // wrote.
            stream.Position = 0;
            AssertSameFiles(CompressionUtils.ExtractZip(stream));
            Assert.True(stream.CanRead);
        }
    }
}
