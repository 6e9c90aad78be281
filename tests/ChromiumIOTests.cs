/*
 * Round-trips two payloads through an in-memory stream to check the length-prefixed framing.
 */
using System.IO;
using System.Threading.Tasks;
using com.normenex.ehri.nmhost;
using Xunit;

namespace ehri.nmhost.tests
{
    public class ChromiumIOTests
    {
        [Fact]
        public async Task WritesAndReadsFramedMessages()
        {
            var channel = new MemoryStream();
            var writer = new ChromiumIO(Stream.Null, channel);
            await writer.Write(new { text = "héllo" });
            await writer.Write(new[] { 1, 2 });

            var bytes = channel.ToArray();
            // The JSON text is 16 characters, but é takes two UTF-8 bytes, so the header says 17.
            Assert.Equal(new byte[] { 17, 0, 0, 0 }, bytes[..4]);

            var reader = new ChromiumIO(new MemoryStream(bytes), Stream.Null);
            Assert.Equal("{\"text\":\"héllo\"}", await reader.Read());
            Assert.Equal("[1,2]", await reader.Read());
            // Once the bytes are used up, Read returns null rather than throwing.
            Assert.Null(await reader.Read());
        }
    }
}
