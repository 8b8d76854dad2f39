// Stand-in for the maker's container library (Obrabex.Sdx.Container.Streams), which cannot be had:
// a read-only view of one stream's bytes inside a container stream.

#region Using directives

using System;
using System.IO;

#endregion

namespace Obrabex.Sdx.Container.Streams
{
    /// <summary>Reads a range of a container stream; closes the container on Dispose when asked.</summary>
    public class SubStream : Stream
    {
        private readonly Stream _container;
        private readonly long _start;
        private readonly long _length;
        private readonly bool _closeContainer;
        private long _position;

        public SubStream(Stream container, long start, long length, bool closeContainer)
        {
            _container = container;
            _start = start;
            _length = length;
            _closeContainer = closeContainer;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { return _length; }
        }

        public override long Position
        {
            get { return _position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Min(count, _length - _position);

            if (count <= 0)
            {
                return 0;
            }

            _container.Position = _start + _position;
            int read = _container.Read(buffer, offset, count);
            _position += read;

            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _closeContainer)
            {
                _container.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
