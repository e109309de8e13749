/*
 * Checks the start menu: its music, the key that closes the window, and the question asked before
 * a new game replaces a save. Mode 0 is the menu, 1 the question and 2 play.
 */
using System.IO;
using System.Threading;
using NAudio.Wave;
using OpenTK.Input;
using Xunit;

namespace GameTests
{
    public class MenuTests
    {
        [Fact]
        public void StartsOnTheMenuWithItsMusicPlaying()
        {
            using(GameDriver driver = new GameDriver())
            {
                driver.Step(3);
                Assert.Equal(0, driver.Get<int>("game_mode"));
                WaveStream music = driver.Get<WaveStream>("game_music_stream");
                // The position is read twice 300 ms apart without stepping, so it must advance
                // while the test only sleeps.
                long position = music.Position;
                Thread.Sleep(300);
                Assert.NotEqual(position, music.Position);
            }
        }

        [Fact]
        public void ThreeClosesTheWindow()
        {
            using(GameDriver driver = new GameDriver())
            {
                driver.Tap(Key.Number3);
                Assert.False(driver.Game.Exists);
            }
        }

        [Fact]
        public void NewGameOverASaveAsksFirstAndNGoesBack()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GameDriver.SavesFile));
            // Any 92-byte save file at the path is enough to make 1 ask before starting. N returns
            // to the menu, and 1 then Y starts play.
            File.WriteAllBytes(GameDriver.SavesFile, new byte[6 * 14 + 8]);
            using(GameDriver driver = new GameDriver())
            {
                driver.Tap(Key.Number1);
                Assert.Equal(1, driver.Get<int>("game_mode"));
                driver.Tap(Key.N);
                Assert.Equal(0, driver.Get<int>("game_mode"));
                driver.Tap(Key.Number1);
                driver.Tap(Key.Y);
                Assert.Equal(2, driver.Get<int>("game_mode"));
            }
        }
    }
}
