/*
 * Checks sound. LoopStream is run straight on a real music file to show that it reads past the
 * file's end. During play, a sound effect that is already playing must not be replaced by a
 * lower-priority one until it has finished.
 */
using System.IO;
using NAudio.Vorbis;
using NAudio.Wave;
using OpenTK.Input;
using Xunit;

namespace GameTests
{
    public class SoundTests
    {
        [Fact]
        public void MusicKeepsPlayingPastTheEndOfItsFile()
        {
            using(VorbisWaveReader reader = new VorbisWaveReader(Path.Combine(GameDriver.OutFolder, "res", "music", "menu.ogg")))
            {
                Game.LoopStream music = new Game.LoopStream(reader);
                // Reading a whole number of blocks past the end keeps sample frames intact. After
                // the wrap, Position must equal exactly those extra bytes.
                int past_end = reader.WaveFormat.BlockAlign * 100;
                byte[] buffer = new byte[reader.Length + past_end];
                Assert.Equal(buffer.Length, music.Read(buffer, 0, buffer.Length));
                Assert.Equal(past_end, music.Position);
            }
        }

        [Fact]
        public void AnEffectOfLowPriorityWaitsForAHighOneToEnd()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                // The diamond at column 20 starts its effect, and the jump tapped at once must not
                // replace it. The jump tapped 60 steps later must replace it.
                driver.PlaceHero(20, 320);
                WaveOut diamond = driver.Get<WaveOut>("game_sfx");
                driver.Tap(Key.Up);
                Assert.Same(diamond, driver.Get<WaveOut>("game_sfx"));
                driver.Step(60);
                driver.Tap(Key.Up);
                Assert.NotSame(diamond, driver.Get<WaveOut>("game_sfx"));
            }
        }
    }
}
