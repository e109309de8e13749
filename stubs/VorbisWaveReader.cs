// Replacement for NAudio.Vorbis's VorbisWaveReader, which the package source here does not serve:
// a WaveStream of IEEE float samples decoded from an Ogg Vorbis file by NVorbis.
using System;
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis
{
    /// <summary>
    /// Length and Position scale the reader's sample counts by BlockAlign into bytes, and Read
    /// decodes floats into a reused array, then copies them out as bytes.
    /// </summary>
    public class VorbisWaveReader : WaveStream
    {
        private VorbisReader reader;
        private WaveFormat format;
        private float[] samples = new float[0];

        public VorbisWaveReader(string file_name)
        {
            reader = new VorbisReader(file_name);
            format = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public override WaveFormat WaveFormat
        {
            get { return format; }
        }

        public override long Length
        {
            get { return reader.TotalSamples * format.BlockAlign; }
        }

        public override long Position
        {
            get { return reader.SamplePosition * format.BlockAlign; }
            set { reader.SamplePosition = value / format.BlockAlign; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int wanted = count / format.BlockAlign * format.Channels;
            if (samples.Length < wanted)
                samples = new float[wanted];
            int read = reader.ReadSamples(samples, 0, wanted);
            Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
            return read * 4;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
