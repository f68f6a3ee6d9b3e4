// Stand-in for the zlib.net library (namespace zlib), which no package registry serves. It holds
// only what BradeBex.General calls and hands the work to System.IO.Compression.ZLibStream, so the
// data is in zlib format (RFC 1950). Any level deflates at the framework's optimal level.
using System;
using System.IO;
using System.IO.Compression;

namespace zlib
{
    public sealed class zlibConst
    {
        public const int Z_DEFAULT_COMPRESSION = -1;
    }

    /// <summary>
    /// Built with a level, deflates what is written into the target stream; built without one,
    /// inflates what is written into it. Closing finishes the output into the target, which stays
    /// open.
    /// </summary>
    public class ZOutputStream : Stream
    {
        private Stream m_target;
        private ZLibStream m_deflater = null;
        private MemoryStream m_compressed = null;
        private bool m_wrote = false;

        public ZOutputStream(Stream target, int level)
        {
            m_target = target;
            m_deflater = new ZLibStream(target, CompressionLevel.Optimal, true);
        }

        public ZOutputStream(Stream target)
        {
            m_target = target;
            m_compressed = new MemoryStream();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_deflater != null)
            {
                m_deflater.Write(buffer, offset, count);
                m_wrote |= 0 < count;
            }
            else
            {
                m_compressed.Write(buffer, offset, count);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_deflater != null)
            {
                m_deflater.Dispose();
                m_deflater = null;
                if (!m_wrote)
                {
                    // ZLibStream writes nothing for no data; zlib's stream of it is the header,
                    // an empty final fixed block and the Adler-32 of nothing (1).
                    m_target.Write(new byte[] { 0x78, 0x9C, 0x03, 0x00, 0x00, 0x00, 0x00, 0x01 }, 0, 8);
                }
            }
            else if (disposing && m_compressed != null)
            {
                m_compressed.Position = 0;
                using (ZLibStream inflater = new ZLibStream(m_compressed, CompressionMode.Decompress))
                {
                    inflater.CopyTo(m_target);
                }
                m_compressed = null;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
