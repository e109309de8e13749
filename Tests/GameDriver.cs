using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenTK;
using OpenTK.Input;
using Xunit;

namespace GameTests
{
    // Drives the real Game as Main makes it, working in the output's win/ folder: keys go through its
    // own key handlers and each Step is one turn of Run's loop: its events, then its own update.
    class GameDriver : IDisposable
    {
        public static readonly string OutFolder = FindOutFolder();
        public static readonly string SavesFile = Path.Combine(OutFolder, "bin", "saves.bin");

        public Game.Game Game;

        public GameDriver()
        {
            Directory.SetCurrentDirectory(Path.Combine(OutFolder, "win"));
            Game = new Game.Game();
            Call("OnLoad", EventArgs.Empty);
            Call("OnResize", EventArgs.Empty);
        }

        // A new game from the menu, with no save left from before.
        public static GameDriver InPlay()
        {
            File.Delete(SavesFile);
            GameDriver driver = new GameDriver();
            driver.Tap(Key.Number1);
            Assert.Equal(2, driver.Get<int>("game_mode"));
            return driver;
        }

        static string FindOutFolder()
        {
            string dir = Path.GetDirectoryName(typeof(GameDriver).Assembly.Location);
            while(!File.Exists(Path.Combine(dir, "out", "win", "Game.exe")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "out");
        }

        public object Call(string method, params object[] args)
        {
            return typeof(Game.Game).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Game, args);
        }

        public void Step(int frames = 1)
        {
            for(int i = 0; i < frames && Game.Exists; i++)
            {
                Game.ProcessEvents();
                if(Game.Exists)
                    Call("OnUpdateFrame", new FrameEventArgs(1.0 / 50));
            }
        }

        // A key down, with another key (Alt) held where one is named.
        public void Press(Key key, Key held = Key.Unknown)
        {
            KeyboardKeyEventArgs args = new KeyboardKeyEventArgs();
            typeof(KeyboardKeyEventArgs).GetProperty("Key").SetValue(args, key);
            object keyboard = new KeyboardState();
            typeof(KeyboardState).GetMethod("SetKeyState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(keyboard, new object[] { held, true });
            typeof(KeyboardKeyEventArgs).GetProperty("Keyboard").SetValue(args, keyboard);
            Call("OnKeyDown", args);
        }

        public void Release(Key key)
        {
            KeyboardKeyEventArgs args = new KeyboardKeyEventArgs();
            typeof(KeyboardKeyEventArgs).GetProperty("Key").SetValue(args, key);
            Call("OnKeyUp", args);
        }

        // Steps until the condition holds, at most the frames given; tells whether it held.
        public bool StepUntil(Func<bool> condition, int frames)
        {
            for(int i = 0; i < frames; i++)
            {
                if(condition())
                    return true;
                Step();
            }
            return condition();
        }

        // Down for a frame, then up for a frame.
        public void Tap(Key key)
        {
            Press(key);
            Step();
            Release(key);
            Step();
        }

        public static object Get(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        public static int Int(object target, string name)
        {
            return (int)Get(target, name);
        }

        public T Get<T>(string name)
        {
            return (T)Get(Game, name);
        }

        public void Set(string name, object value)
        {
            Set(Game, name, value);
        }

        public object Hero
        {
            get { return Get<object>("hero_object"); }
        }

        // The objects of the location with this id, as the game's constants name them.
        public List<object> FindAll(int name)
        {
            List<object> found = new List<object>();
            foreach(object obj in Get<IEnumerable>("game_objects"))
                if(Int(obj, "Name") == name)
                    found.Add(obj);
            return found;
        }

        public object Find(int name)
        {
            return FindAll(name).FirstOrDefault();
        }

        // Puts the hero on the ground at a tile column of the current location, and lets it settle.
        public void PlaceHero(int tile_x, int y)
        {
            Set(Hero, "X", tile_x * 16 + 8);
            Set(Hero, "Y", y);
            Step(5);
        }

        // Swings the sword at the target while it lives: facing it when in reach, else put back beside it.
        public bool Fight(object target, int frames)
        {
            object hero = Hero;
            return StepUntil(() =>
            {
                int dx = Int(target, "X") - Int(hero, "X");
                if(Math.Abs(dx) >= 40)
                {
                    Set(hero, "X", Int(target, "X") + (dx < 0 ? 30 : -30));
                }
                else if(Math.Abs(Int(target, "Y") - Int(hero, "Y")) < 16 && !(bool)Get(hero, "NoInterruptAnim"))
                {
                    Set(hero, "Direction", dx < 0);
                    Tap(Key.Space);
                }
                return Int(target, "Life") == 0;
            }, frames);
        }

        public string AnimationName(object obj)
        {
            IList anims = (IList)Get(Get(obj, "Animations"), "Animations");
            return (string)Get(anims[Int(obj, "CurrentAnimation")], "Name");
        }

        public void Dispose()
        {
            Game.Dispose();
        }
    }
}
