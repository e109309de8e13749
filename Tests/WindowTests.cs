/*
 * Checks the launcher and the game window. The launcher test starts Launcher.exe under mono and
 * then searches Linux's /proc for a Game.exe process running from the win folder. The window test
 * changes size and state directly and uses keys and mouse events, then waits for the game to
 * react.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using OpenTK;
using OpenTK.Input;
using Xunit;

namespace GameTests
{
    public class WindowTests
    {
        [Fact]
        public void LauncherStartsTheGameInItsWinFolder()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "Launcher.exe");
            info.WorkingDirectory = GameDriver.OutFolder;
            info.UseShellExecute = false;
            // MONO_IOMAP=all makes Mono ignore case in file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process launcher = Process.Start(info);
            Assert.True(launcher.WaitForExit(30000));
            string win = Path.Combine(GameDriver.OutFolder, "win");
            string game = null;
            // The game process is searched for every 100 ms, up to 100 times, about 10 seconds in
            // all.
            for(int i = 0; i < 100 && game == null; i++)
            {
                Thread.Sleep(100);
                foreach(string proc in Directory.GetDirectories("/proc"))
                {
                    // /proc cmdline separates arguments with NUL characters, but Contains still
                    // finds the path inside them. Processes that end during the scan read as
                    // empty.
                    string cmdline = File.Exists(proc + "/cmdline") ? File.ReadAllText(proc + "/cmdline") : "";
                    if(cmdline.Contains(Path.Combine(win, "Game.exe")) && ReadLink(proc + "/cwd") == win)
                        game = Path.GetFileName(proc);
                }
            }
            Assert.NotNull(game);
            // The game keeps running after the launcher exits, so it is killed here.
            Process.GetProcessById(int.Parse(game)).Kill();
        }

        static string ReadLink(string path)
        {
            // readlink prints the target of a /proc cwd link followed by a newline, which Trim
            // removes.
            ProcessStartInfo info = new ProcessStartInfo("readlink", path);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process readlink = Process.Start(info);
            string target = readlink.StandardOutput.ReadToEnd().Trim();
            readlink.WaitForExit();
            return target;
        }

        [Fact]
        public void WindowKeepsItsBorderAndGoesFullScreen()
        {
            using(GameDriver driver = new GameDriver())
            {
                Assert.False(string.IsNullOrEmpty(driver.Game.Title));
                Assert.NotEqual("OpenTK Game Window", driver.Game.Title);
                Assert.NotNull(driver.Game.Icon);
                driver.Game.Visible = true;
                driver.Game.ClientSize = new Size(100, 80);
                // A 100×80 client area must grow to 288×224, while 576×300 must be kept. The
                // projection stays 224 high with a width of 576 / 300 × 224 ≈ 430.08.
                Assert.True(driver.StepUntil(() => driver.Game.ClientSize == new Size(288, 224), 50));
                driver.Game.ClientSize = new Size(576, 300);
                Assert.True(driver.StepUntil(() => driver.Game.ClientSize == new Size(576, 300), 50));
                Assert.Equal(224f, driver.Get<float>("ProjectionHeight"));
                Assert.Equal(576f / 300 * 224, driver.Get<float>("ProjectionWidth"), 2);

                driver.Game.WindowState = WindowState.Maximized;
                // Maximizing must turn into full screen, a mouse click must leave it, and
                // Alt+Enter must switch back and forth. Alt+F4 must close the window.
                Assert.True(driver.StepUntil(() => driver.Game.WindowState == WindowState.Fullscreen, 100));
                driver.Call("OnMouseDown", new MouseButtonEventArgs());
                Assert.True(driver.StepUntil(() => driver.Game.WindowState == WindowState.Normal, 100));
                driver.Press(Key.Enter, Key.AltLeft);
                Assert.True(driver.StepUntil(() => driver.Game.WindowState == WindowState.Fullscreen, 100));
                driver.Press(Key.Enter, Key.AltLeft);
                Assert.True(driver.StepUntil(() => driver.Game.WindowState == WindowState.Normal, 100));
                driver.Press(Key.F4, Key.AltLeft);
                Assert.True(driver.StepUntil(() => !driver.Game.Exists, 50));
            }
        }
    }
}
