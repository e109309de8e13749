using System.Diagnostics;
using System.IO;

namespace Launcher
{
    class Program
    {
        static void Main(string[] args)
        {
            string path = @".\win\Game.exe";
            if (!File.Exists(path))
                path = @".\TreasureHunters\win\Game.exe";

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WorkingDirectory = Path.GetDirectoryName(path);
            // Found via WorkingDirectory, since .NET Framework defaults to shell execute, which
            // looks there.
            startInfo.FileName = "Game.exe";

            Process.Start(startInfo);
        }
    }
}
