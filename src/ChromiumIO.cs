/*
 * Frames JSON messages for the browser's native-messaging pipe. Write serializes a payload, then
 * sends its length header and bytes under a lock. Read takes one frame and returns its text, or
 * null once the input ends. The same instance serves both the hub and the relay loop, and their
 * writes can overlap in time.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace com.normenex.ehri.nmhost
{
    // Chromium native messaging: each message is a 4-byte little-endian length, then that many bytes of UTF-8 JSON
    class ChromiumIO : IChromiumIO
    {
        private readonly Stream _input;
        private readonly Stream _output;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        public ChromiumIO(Stream input, Stream output)
        {
            _input = input;
            _output = output;
        }

        public async Task<string> Read()
        {
            var header = new byte[4];
            // A header cut short by end of stream means the browser closed the pipe, and null
            // tells the caller to stop reading.
            if (await _input.ReadAtLeastAsync(header, header.Length, false) < header.Length)
                return null;

            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
            if (await _input.ReadAtLeastAsync(body, body.Length, false) < body.Length)
                return null;

            return Encoding.UTF8.GetString(body);
        }

        public async Task Write(object payload)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);

            // The lock keeps each header next to its own body when two writers run at once.
            await _writeLock.WaitAsync();
            try
            {
                await _output.WriteAsync(header);
                await _output.WriteAsync(body);
                await _output.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
