using System.Drawing;

namespace Game.Properties
{
    // The game's resources, embedded in Game.exe.
    class Resources
    {
        public static Icon game_icon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("game_icon.ico")); }
        }
    }
}
