/*
 * Drives the game's gamepad input through a text file instead of a real pad. The file's path is
 * given in XINPUT_PAD_FILE, and each test writes button masks and stick values into it. xUnit
 * builds a new instance for every test, so each one starts with the variable set and a neutral
 * pad. The game's rumble output is read back from the same path plus ".vibration".
 */
using System;
using System.IO;
using Xunit;

namespace GameTests
{
    // The pad stand-in: a file of "Buttons LeftThumbX LeftThumbY", named by XINPUT_PAD_FILE.
    public class GamepadTests : IDisposable
    {
        string pad_file = Path.Combine(Path.GetTempPath(), "game_tests_pad");

        public GamepadTests()
        {
            Environment.SetEnvironmentVariable("XINPUT_PAD_FILE", pad_file);
            Pad(0, 0, 0);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XINPUT_PAD_FILE", null);
            File.Delete(pad_file);
            File.Delete(pad_file + ".vibration");
        }

        void Pad(int buttons, int x, int y)
        {
            // The file is rewritten whole on every call, so only the latest state is in it.
            File.WriteAllText(pad_file, buttons + " " + x + " " + y);
        }

        [Fact]
        public void PadButtonOnTheMenuContinues()
        {
            File.Delete(GameDriver.SavesFile);
            using(GameDriver driver = new GameDriver())
            {
                driver.Step(2);
                Pad(0x1000, 0, 0); // A
                driver.Step(2);
                Assert.Equal(2, driver.Get<int>("game_mode"));
            }
        }

        [Fact]
        public void PadMovesJumpsShowsTheMapPausesAndVibrates()
        {
            File.Delete(GameDriver.SavesFile);
            using(GameDriver driver = new GameDriver())
            {
                // A is pressed and then released before play starts, so the later presses below
                // each go from up to down on their own.
                Pad(0x1000, 0, 0);
                driver.Step(2);
                Pad(0, 0, 0);
                driver.Step(2);
                object hero = driver.Hero;
                int x = GameDriver.Int(hero, "X");
                // A stick value of 20000 to the right for 20 steps is expected to move the hero
                // more than 20 pixels.
                Pad(0, 20000, 0); // stick right
                driver.Step(20);
                Assert.True(GameDriver.Int(hero, "X") > x + 20);
                // Walking right reaches the skull, and the test expects a rumble of "30000 50000"
                // that falls back to "0 0" six steps later.
                Assert.True(driver.StepUntil(() => File.Exists(pad_file + ".vibration"), 40)); // the skull
                Assert.Equal("30000 50000", File.ReadAllText(pad_file + ".vibration"));
                driver.Step(6);
                Assert.Equal("0 0", File.ReadAllText(pad_file + ".vibration"));

                Pad(0x2000, 0, 0); // B
                driver.Step(6);
                Assert.True(GameDriver.Int(hero, "Y") < 320);
                // The pad is set back to 0 between presses so each button is seen as a fresh
                // press: X shows the map (mode 3), B leaves it (mode 2), and Start goes to the
                // menu (mode 0).
                Pad(0, 0, 0);
                driver.Step(60);
                Pad(0x4000, 0, 0); // X
                driver.Step(1);
                Assert.Equal(3, driver.Get<int>("game_mode"));
                Pad(0, 0, 0);
                driver.Step(1);
                Pad(0x2000, 0, 0);
                driver.Step(1);
                Assert.Equal(2, driver.Get<int>("game_mode"));
                Pad(0x0010, 0, 0); // Start
                driver.Step(1);
                Assert.Equal(0, driver.Get<int>("game_mode"));
            }
        }
    }
}
