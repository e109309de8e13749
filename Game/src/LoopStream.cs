/*
 * Wraps a WaveStream so that reads never run dry. When the source returns no bytes, Read seeks it
 * back to 0 and keeps filling the caller's buffer. Format, length and position all pass straight
 * through to the source.
 */
using NAudio.Wave;

namespace Game
{
    // Plays its source over and over: at the source's end it goes back to the start.
    class LoopStream : WaveStream
    {
        private WaveStream source_stream;

        public LoopStream(WaveStream source)
        {
            source_stream = source;
        }

        public override WaveFormat WaveFormat
        {
            get { return source_stream.WaveFormat; }
        }

        public override long Length
        {
            get { return source_stream.Length; }
        }

        public override long Position
        {
            get { return source_stream.Position; }
            set { source_stream.Position = value; }
        }

        /// <summary>
        /// Fills all count bytes unless the source is empty. For example, a 1000-byte source at
        /// position 900 asked for 300 bytes gives 100, then 0; the loop seeks to 0 and gets 200
        /// more, so it returns 300 and leaves the position at 200.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int total_read = 0;
            while (total_read < count)
            {
                int read = source_stream.Read(buffer, offset + total_read, count - total_read);
                if (read == 0)
                {
                    // A zero read right at position 0 means the source holds nothing, and without
                    // this break the loop would never end.
                    if (source_stream.Position == 0)
                        break;
                    source_stream.Position = 0;
                }
                total_read += read;
            }
            return total_read;
        }
    }
}
