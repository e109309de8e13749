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
            // A full path: Mono's shell execute does not look for the file in WorkingDirectory.
            startInfo.FileName = Path.GetFullPath(path);

            Process.Start(startInfo);
        }
    }
}
