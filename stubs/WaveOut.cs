// Stand-in for NAudio.Wave.WaveOut, the Windows sound device (winmm.dll), which this machine lacks.
// Play reads the provider on a background thread at the pace its WaveFormat gives and drops the
// samples, until the provider ends or Dispose stops it.
using System;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOut : IDisposable
    {
        private IWaveProvider provider;
        private Thread player;
        private volatile bool stopped;

        public void Init(IWaveProvider wave_provider)
        {
            provider = wave_provider;
        }

        public void Play()
        {
            player = new Thread(PlayLoop);
            player.IsBackground = true;
            player.Start();
        }

        private void PlayLoop()
        {
            WaveFormat format = provider.WaveFormat;
            int block = Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 20 / format.BlockAlign * format.BlockAlign);
            byte[] buffer = new byte[block];
            while (!stopped)
            {
                int read = provider.Read(buffer, 0, block);
                if (read == 0)
                    break;
                Thread.Sleep(read * 1000 / format.AverageBytesPerSecond);
            }
        }

        public void Dispose()
        {
            stopped = true;
            if (player != null)
                player.Join();
        }
    }
}
