using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Miletia.Common.IO
{
    /// <summary>
    /// Wraps a stream and sleeps as needed so reads and writes stay under the given bytes per
    /// second; zero or less means no limit.
    /// </summary>
    public class ThrottledStream : Stream
    {
        private readonly Stream baseStream;
        private readonly long maximumBytesPerSecond;
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private long byteCount;

        public ThrottledStream(Stream baseStream, long maximumBytesPerSecond)
        {
            this.baseStream = baseStream ?? throw new ArgumentNullException(nameof(baseStream));
            this.maximumBytesPerSecond = maximumBytesPerSecond;
        }

        public override bool CanRead => baseStream.CanRead;
        public override bool CanSeek => baseStream.CanSeek;
        public override bool CanWrite => baseStream.CanWrite;
        public override long Length => baseStream.Length;

        public override long Position
        {
            get => baseStream.Position;
            set => baseStream.Position = value;
        }

        public override void Flush() => baseStream.Flush();
        public override long Seek(long offset, SeekOrigin origin) => baseStream.Seek(offset, origin);
        public override void SetLength(long value) => baseStream.SetLength(value);

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = baseStream.Read(buffer, offset, count);
            Throttle(read);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            baseStream.Write(buffer, offset, count);
            Throttle(count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                baseStream.Dispose();
            base.Dispose(disposing);
        }

        private void Throttle(int bytes)
        {
            if (maximumBytesPerSecond <= 0 || bytes <= 0)
                return;
            byteCount += bytes;
            // Time the transferred bytes should have taken at the limit, minus the time spent.
            var wait = byteCount * 1000 / maximumBytesPerSecond - watch.ElapsedMilliseconds;
            if (wait > 0)
                Thread.Sleep((int)wait);
        }
    }
}
