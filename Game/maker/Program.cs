/*
 * Builds a complete set of flat-colour placeholder resources: binary animation projects, one
 * screen project, three location maps, silent WAV effects, Ogg music and PNG backgrounds. Main
 * creates the folders and then calls each writer once. The animation writers share the static
 * sprite and animation lists: NewProject empties them, AddSprite and AddAnim fill them, and
 * SaveProject serialises them. The location writers work the same way with the map and the object
 * list, through NewLocation, Fill, AddObject and Arena, then SaveLocation. Each Save therefore
 * needs its New call first, and the adds must come in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DataMaker
{
    // Writes the game's placeholder data, in the formats that Game.cs reads, into the folder given
    // (Game): res/animations, res/screens, res/locations, res/sfx, res/music and win/*.png.
    // Every image is one flat colour, every sound silent; the music goes through Debian's oggenc.
    // Run: dotnet run --project Game/maker -- Game
    class Program
    {
        /// <summary>
        /// Output folder that every path is combined with; Main sets it before any writer runs.
        /// </summary>
        static string root;

        static void Main(string[] args)
        {
            // With no argument the output goes into the current directory.
            root = args.Length > 0 ? args[0] : ".";
            // File.Create does not create missing folders, so every target folder is made before
            // any writer runs; CreateDirectory does nothing for a folder that already exists.
            foreach(string dir in new string[] { "res/animations", "res/screens", "res/locations", "res/sfx", "res/music", "win" })
                Directory.CreateDirectory(Path.Combine(root, dir));
            // Each writer resets the state it uses, so only root carries over between these calls.
            WriteAnimations();
            WriteScreens();
            WriteBackgrounds();
            WriteSounds();
            WriteLocation0();
            WriteLocation1();
            WriteLocation2();
        }

        // ---- animations: res/animations/NAME.scproj ----

        class Sprite
        {
            /// <summary>
            /// A sprite's pixels are not stored; SaveProject writes Width*Height copies of Color.
            /// </summary>
            public string Name;
            public int Width;
            public int Height;
            public uint Color;
        }

        /// <summary>
        /// One sprite placed at an offset from the object's origin.
        /// </summary>
        class Element
        {
            /// <summary>
            /// A sprite name looked up only by AddAnim; SaveProject writes it as given.
            /// </summary>
            public string Sprite;
            public int X;
            public int Y;
        }

        class Anim
        {
            public string Name;
            /// <summary>
            /// The same element list is written again for every frame.
            /// </summary>
            public List<Element> Elements = new List<Element>();
            public int Frames;
            public int Time;
            public bool Loop;
            /// <summary>
            /// Keyed by frame index. SaveProject writes an empty string for frames without an entry
            /// and ignores keys of Frames or above.
            /// </summary>
            public Dictionary<int, string> Events = new Dictionary<int, string>();
        }

        /// <summary>
        /// The project being built; null until NewProject runs, so AddSprite before it throws.
        /// </summary>
        static List<Sprite> sprites;
        static List<Anim> anims;

        static void NewProject()
        {
            sprites = new List<Sprite>();
            anims = new List<Anim>();
        }

        /// <summary>
        /// Names are not checked for duplicates; a repeated name is saved twice, and FindSprite
        /// returns the first one.
        /// </summary>
        static void AddSprite(string name, int width, int height, uint color)
        {
            sprites.Add(new Sprite { Name = name, Width = width, Height = height, Color = color });
        }

        static Sprite FindSprite(string name)
        {
            // List.Find returns null when no sprite has the name.
            return sprites.Find(s => s.Name == name);
        }

        // An animation of one sprite standing on its feet at the object's X; events as "frame=event_name".
        static Anim AddAnim(string name, string sprite, int frames, int time, bool loop, params string[] events)
        {
            // An unknown sprite name leaves spr null, and the next line throws a
            // NullReferenceException.
            Sprite spr = FindSprite(sprite);
            // Centres the sprite on X and puts its bottom edge on Y. The 16x28 hero gives x = -8
            // and y = -28, so it covers x -8..7 and y -28..-1; integer division truncates odd
            // widths.
            return AddAnimAt(name, sprite, -spr.Width / 2, -spr.Height, frames, time, loop, events);
        }

        static Anim AddAnimAt(string name, string sprite, int x, int y, int frames, int time, bool loop, params string[] events)
        {
            Anim anim = new Anim { Name = name, Frames = frames, Time = time, Loop = loop };
            anim.Elements.Add(new Element { Sprite = sprite, X = x, Y = y });
            foreach(string ev in events)
            {
                // "1=event_hit" splits into "1" and "event_hit". A string without '=' throws
                // IndexOutOfRangeException, a non-number throws FormatException, and a repeated
                // frame keeps the last name.
                string[] parts = ev.Split('=');
                anim.Events[int.Parse(parts[0])] = parts[1];
            }
            // Animations are saved in the order they were added.
            anims.Add(anim);
            return anim;
        }

        static void SaveProject(string name)
        {
            using(BinaryWriter wr = new BinaryWriter(File.Create(Path.Combine(root, "res/animations/" + name + ".scproj"))))
            {
                // BinaryWriter writes strings with a 7-bit encoded length prefix followed by UTF-8
                // bytes; this is the version tag.
                wr.Write("1.0");
                wr.Write(sprites.Count);
                foreach(Sprite spr in sprites)
                {
                    wr.Write(spr.Name);
                    // A single zero byte follows each sprite name.
                    wr.Write((byte)0);
                    wr.Write(spr.Width);
                    wr.Write(spr.Height);
                    // One 32-bit colour per pixel, so the 16x28 hero sprite takes 448 ints, or
                    // 1792 bytes.
                    for(int i = 0; i < spr.Width * spr.Height; i++)
                        wr.Write(unchecked((int)spr.Color));
                }
                wr.Write(anims.Count);
                foreach(Anim anim in anims)
                {
                    wr.Write(anim.Name);
                    wr.Write(anim.Frames);
                    // Every frame is written out in full, with its own element list, box values,
                    // time and event.
                    for(int f = 0; f < anim.Frames; f++)
                    {
                        wr.Write(anim.Elements.Count);
                        foreach(Element el in anim.Elements)
                        {
                            wr.Write(el.Sprite);
                            wr.Write(el.X);
                            wr.Write(el.Y);
                            // Each element ends with a false flag.
                            wr.Write(false);
                        }
                        for(int i = 0; i < 8; i++)
                            wr.Write(0); //DX1..HY2
                        // The per-frame time repeats the animation's single Time value.
                        wr.Write(anim.Time);
                        wr.Write(anim.Events.ContainsKey(f) ? anim.Events[f] : "");
                    }
                    // The loop flag comes after all the frames of the animation.
                    wr.Write(anim.Loop);
                }
            }
        }

        /// <summary>
        /// Saves an enemy to its own file under the shared Enemy* animation names. The pinkstar
        /// variant uses a different hit event and adds a preparation attack.
        /// </summary>
        static void WriteEnemy(string name, int width, int height, uint color, bool pinkstar)
        {
            NewProject();
            AddSprite("body", width, height, color);
            // ANDing with 0xFFC0C0C0 keeps the alpha and darkens each channel: Crabby's 0xFFE05020
            // becomes 0xFFC04000.
            AddSprite("attack", width + 8, height, color & 0xFFC0C0C0);
            AddSprite("hurt", width, height, 0xFFFFFFFF);
            // Half height, darker again: Crabby's dead sprite is 24x8 in 0xFF800000.
            AddSprite("dead", width, height / 2, color & 0xFF808080);
            AddAnim("EnemyIdle", "body", 2, 10, true);
            AddAnim("EnemyJump", "body", 1, 10, true);
            AddAnim("EnemyRun", "body", 2, 6, true);
            // The attack event fires on frame 1 of its 3 frames.
            AddAnim("EnemyAttack", "attack", 3, 6, false, pinkstar ? "1=event_roundhit" : "1=event_hit");
            if(pinkstar)
                AddAnim("EnemyPrepareAttack", "attack", 3, 6, false, "2=event_starattack");
            AddAnim("EnemyDamage", "hurt", 2, 6, false);
            AddAnim("EnemyCriticalDamage", "hurt", 2, 6, false);
            AddAnim("EnemyDead", "dead", 3, 8, false, "2=event_enemydead");
            SaveProject(name);
        }

        static void WriteCannon(string name, int width, int height, uint color)
        {
            NewProject();
            AddSprite("body", width, height, color);
            // ORing with 0xFF404040 brightens: Seashell's 0xFFE0A0A0 becomes 0xFFE0E0E0.
            AddSprite("fire", width, height, color | 0xFF404040);
            AddSprite("hurt", width, height, 0xFFFFFFFF);
            // The projectiles and the debris pieces live in the cannon's own project, so each
            // cannon-type file carries its own copies.
            AddSprite("bullet", 6, 6, 0xFF101010);
            AddSprite("fragment", 6, 6, color);
            AddSprite("bullet_fragment", 3, 3, 0xFF101010);
            AddAnim("CannonIdle", "body", 1, 10, true);
            AddAnim("CannonFire", "fire", 3, 4, false, "1=event_fire");
            AddAnim("EnemyDamage", "hurt", 2, 5, false);
            // The event on frame 2 comes at the end of this 3-frame animation.
            AddAnim("EnemyCriticalDamage", "hurt", 3, 5, false, "2=event_destroy");
            AddAnim("CannonBullet", "bullet", 1, 10, true);
            AddAnim("CannonFragment1", "fragment", 1, 10, true);
            AddAnim("CannonFragment2", "fragment", 1, 10, true);
            AddAnim("CannonFragment3", "fragment", 1, 10, true);
            AddAnim("CannonBulletFragment1", "bullet_fragment", 1, 10, true);
            AddAnim("CannonBulletFragment2", "bullet_fragment", 1, 10, true);
            SaveProject(name);
        }

        /// <summary>
        /// Boss animations are prefixed with the boss's name. Only walkers get Run, Jump and Dead,
        /// while the damage animations keep the shared Enemy* names.
        /// </summary>
        static void WriteBoss(string name, int width, int height, uint color, bool walker)
        {
            NewProject();
            AddSprite("body", width, height, color);
            AddSprite("attack", width + 12, height, color | 0xFF404040);
            AddSprite("hurt", width, height, 0xFFFFFFFF);
            // The dead sprite is a third of the height, so BigGuy's is 32x13.
            AddSprite("dead", width, height / 3, color & 0xFF808080);
            AddAnim(name + "Idle", "body", 2, 10, true);
            AddAnim(name + "Attack", "attack", 3, 6, false);
            if(walker)
            {
                AddAnim(name + "Run", "body", 2, 6, true);
                AddAnim(name + "Jump", "body", 1, 10, true);
                AddAnim(name + "Dead", "dead", 3, 10, false);
            }
            AddAnim("EnemyDamage", "hurt", 2, 6, false);
            AddAnim("EnemyCriticalDamage", "hurt", 2, 6, false);
            SaveProject(name);
        }

        /// <summary>
        /// The hero goes into Hero.scproj, each enemy, cannon and boss into its own file, and the
        /// effects, items and status bar into Other.scproj.
        /// </summary>
        static void WriteAnimations()
        {
            NewProject();
            AddSprite("hero", 16, 28, 0xFFF0D020);
            AddSprite("crouch", 16, 18, 0xFFF0D020);
            AddSprite("sword", 40, 24, 0xFFFFA000);
            AddSprite("hurt", 16, 28, 0xFFFF5050);
            AddSprite("dead", 28, 8, 0xFF906000);
            AddAnim("HeroIdle", "hero", 2, 10, true);
            AddAnim("HeroRun", "hero", 4, 4, true, "2=event_rundust");
            AddAnim("HeroJump", "hero", 1, 10, true);
            AddAnim("HeroFall", "hero", 1, 10, true);
            AddAnim("HeroCrouch", "crouch", 1, 10, true);
            // An explicit offset instead of centring: the 40x24 sword covers x -8..31 and y
            // -24..-1 from the origin, where AddAnim would start it at -20.
            AddAnimAt("HeroAttack0", "sword", -8, -24, 3, 4, false, "1=event_enemyhit");
            // Same as the first swing, 2 pixels higher.
            AddAnimAt("HeroAttack1", "sword", -8, -26, 3, 4, false, "1=event_enemyhit");
            AddAnim("HeroDamage", "hurt", 2, 8, false);
            AddAnim("HeroCriticalDamage", "hurt", 3, 8, false);
            AddAnim("HeroDead", "dead", 3, 15, false);
            AddAnim("HeroEnter", "hero", 3, 8, false);
            SaveProject("Hero");

            WriteEnemy("Crabby", 24, 16, 0xFFE05020, false);
            WriteEnemy("Toothy", 20, 20, 0xFF8040C0, false);
            WriteEnemy("Pinkstar", 20, 20, 0xFFFF70C0, true);
            WriteCannon("Cannon", 20, 14, 0xFF505050);
            WriteCannon("Seashell", 20, 12, 0xFFE0A0A0);
            WriteCannon("Totem1", 20, 21, 0xFF208040);
            WriteCannon("Totem2", 20, 21, 0xFF20A080);
            WriteCannon("Totem3", 20, 21, 0xFF608020);
            WriteBoss("BigGuy", 32, 40, 0xFF902020, true);
            WriteBoss("Whale", 48, 28, 0xFF203080, false);
            WriteBoss("Captain", 24, 36, 0xFF602060, true);

            // Discards the last boss's lists before building the shared project.
            NewProject();
            AddSprite("run_dust", 8, 4, 0xFFC0C0C0);
            AddSprite("jump_dust", 12, 4, 0xFFC0C0C0);
            AddSprite("fall_dust", 16, 4, 0xFFC0C0C0);
            AddSprite("treasure_dust", 12, 12, 0xFFFFFFA0);
            AddSprite("skull_dust", 16, 16, 0xFFE0E0E0);
            AddSprite("potion_dust", 16, 16, 0xFFA0FFFF);
            AddSprite("explosion", 16, 16, 0xFFFF8000);
            AddSprite("bubble0", 4, 4, 0xFFB0E0FF);
            AddSprite("bubble1", 3, 3, 0xFFB0E0FF);
            AddSprite("wproof", 96, 12, 0xFF2060FF);
            AddSprite("djump", 96, 12, 0xFFFF3030);
            AddSprite("status_bar", 124, 14, 0xFF101840);
            AddSprite("life_bar", 58, 8, 0xFFE02020);
            AddSprite("blue", 10, 10, 0xFF3060FF);
            AddSprite("green", 10, 10, 0xFF20E040);
            AddSprite("red", 10, 10, 0xFFFF2020);
            AddSprite("bottle", 8, 14, 0xFF40C0A0);
            AddSprite("skull", 12, 12, 0xFFF0F0E0);
            AddSprite("door", 24, 32, 0xFF804000);
            AddSprite("door_open", 24, 32, 0xFF200800);
            AddSprite("blue_potion", 10, 14, 0xFF0030C0);
            AddSprite("red_potion", 10, 14, 0xFFC00030);
            AddAnim("RunDust", "run_dust", 3, 4, false);
            AddAnim("JumpDust", "jump_dust", 3, 4, false);
            AddAnim("FallDust", "fall_dust", 3, 4, false);
            AddAnim("TreasureDust", "treasure_dust", 3, 5, false);
            AddAnim("SkullDust", "skull_dust", 3, 5, false);
            AddAnim("PotionDust", "potion_dust", 3, 5, false);
            AddAnim("BallExplosion", "explosion", 3, 5, false);
            AddAnim("Bubble0", "bubble0", 4, 15, false);
            AddAnim("Bubble1", "bubble1", 4, 15, false);
            AddAnim("WProof", "wproof", 1, 10, true);
            AddAnim("DJump", "djump", 1, 10, true);
            // The status bar is anchored at its top-left corner rather than its feet. The returned
            // Anim gets a second element, so the 58-wide life bar covers x 22..79 inside the
            // 124x14 bar in every frame.
            AddAnimAt("StatusBar", "status_bar", 0, 0, 1, 10, true).Elements.Add(new Element { Sprite = "life_bar", X = 22, Y = 3 });
            for(int d = 0; d < 10; d++)
            {
                // a digit is a bar as high as its value, after the life bar
                AddSprite("digit" + d, 8, 2 + d, 0xFFFFFFFF);
                // y = 12 - height puts every digit's bottom edge at y 12. Digit 3 is 5 high, so y
                // = 7 and it covers rows 7..11, at x 84 just past the life bar's end at 79.
                AddAnimAt("D" + d, "digit" + d, 84, 12 - (2 + d), 1, 10, true);
            }
            // The three LastDiamant animations share the same fixed offset, (5, 2), from the
            // origin.
            AddAnimAt("LastDiamant0", "blue", 5, 2, 1, 10, true);
            AddAnimAt("LastDiamant1", "green", 5, 2, 1, 10, true);
            AddAnimAt("LastDiamant2", "red", 5, 2, 1, 10, true);
            AddAnim("BlueDiamant", "blue", 1, 10, true);
            AddAnim("GreenDiamant", "green", 1, 10, true);
            AddAnim("RedDiamant", "red", 1, 10, true);
            AddAnim("Bottle", "bottle", 1, 10, true);
            AddAnim("Skull", "skull", 1, 10, true);
            AddAnim("Door", "door", 1, 10, true);
            // A 4-frame animation with one event on frame 1 and another on frame 3.
            AddAnim("DoorOpen", "door_open", 4, 8, false, "1=event_door_open", "3=event_door_close");
            AddAnim("BluePotion", "blue_potion", 1, 10, true);
            AddAnim("RedPotion", "red_potion", 1, 10, true);
            SaveProject("Other");
        }

        // ---- screens: res/screens/Screens.smproj ----

        static void WriteScreens()
        {
            // Tile colours, each written as 64 ints of that colour; the fourth column of
            // screen_sprites indexes this array.
            uint[] tile_colors = { 0xFF102060, 0xFF104040, 0xFFD0A020, 0xFFFFFFFF, 0xFF20A040, 0xFFE02020, 0xFF600000, 0xFFE08020 };
            // name, width, height (tiles), colour
            object[,] screen_sprites =
            {
                { "map0", 32, 24, 0 }, { "map1", 32, 24, 1 }, { "title", 20, 5, 2 }, { "marker", 2, 2, 3 },
                { "final", 24, 6, 4 }, { "demo", 6, 2, 5 }, { "demo_end", 32, 24, 6 }, { "confirm", 16, 6, 7 }
            };
            // All offsets below are positional; nothing in the file is tagged.
            using(BinaryWriter wr = new BinaryWriter(File.Create(Path.Combine(root, "res/screens/Screens.smproj"))))
            {
                // A 64-bit version number, 8 bytes.
                wr.Write(1L);
                wr.Write(tile_colors.Length);
                foreach(uint color in tile_colors)
                    for(int i = 0; i < 64; i++)
                        wr.Write(unchecked((int)color));
                wr.Write(screen_sprites.GetLength(0));
                for(int s = 0; s < screen_sprites.GetLength(0); s++)
                {
                    // The boxed ints are unboxed with (int); any other boxed type here would throw
                    // InvalidCastException.
                    int width = (int)screen_sprites[s, 1];
                    int height = (int)screen_sprites[s, 2];
                    wr.Write((string)screen_sprites[s, 0]);
                    wr.Write(width);
                    wr.Write(height);
                    // Each cell is then written as the sprite's tile index, so map0's 32x24 cells
                    // are 768 ints, all 0.
                    wr.Write(0); //loops
                    for(int i = 0; i < width * height; i++)
                        wr.Write((int)screen_sprites[s, 3]);
                }
                // per animation, per frame: sprite index, x, y
                int[][][] screen_anims =
                {
                    new int[][] { new int[] { 0, 0, 0 }, new int[] { 1, 0, 0 } }, //0 map background
                    new int[][] { new int[] { 2, 6, 3 } }, //1 menu background
                    MovingFrames(3, 8, 12), //2 menu animation
                    new int[][] { new int[] { 4, 4, 3 } }, //3 final background
                    MovingFrames(3, 6, 12), //4 final animation
                    new int[][] { new int[] { 5, 22, 20 } }, //5 demo overlay
                    new int[][] { new int[] { 6, 0, 0 } }, //6 demo end
                    new int[][] { new int[] { 7, 8, 9 } } //7 new game confirmation
                };
                // Eight animations, indexed as their trailing comments number them.
                wr.Write(screen_anims.Length);
                foreach(int[][] frames in screen_anims)
                {
                    wr.Write(0); //start
                    // The frame count is written here as the length and again two values later.
                    wr.Write(frames.Length); //length
                    wr.Write(true); //looped
                    wr.Write(false); //clear
                    wr.Write(0); //tail
                    wr.Write(frames.Length);
                    foreach(int[] frame in frames)
                    {
                        // Each frame is one unit long and writes 1, 0 and 1, then the sprite
                        // index, x and y from its triple.
                        wr.Write(1); //length
                        wr.Write(0); //display
                        wr.Write(1);
                        wr.Write(frame[0]);
                        wr.Write(frame[1]);
                        wr.Write(frame[2]);
                        wr.Write(0); //tail
                    }
                }
            }
        }

        /// <summary>
        /// Eight frames of one sprite sliding right 2 units a frame: (3, 8, 12) gives x = 8, 10,
        /// ... 22 at y 12.
        /// </summary>
        static int[][] MovingFrames(int sprite, int x, int y)
        {
            int[][] frames = new int[8][];
            for(int f = 0; f < 8; f++)
                frames[f] = new int[] { sprite, x + f * 2, y };
            return frames;
        }

        static void WriteBackgrounds()
        {
            // These PNGs go into win/, not res/.
            SavePng("back_top", 256, 80, 0xFF80C0F0);
            SavePng("back_bottom", 256, 112, 0xFF2060A0);
            SavePng("back_bottom2", 256, 112, 0xFF205090);
            SavePng("wave_0", 260, 2, 0xFFE0F0FF);
            SavePng("wave_1", 260, 2, 0xFFC0E0FF);
            SavePng("wave_2", 260, 2, 0xFFA0D0FF);
            SavePng("wave_3", 260, 2, 0xFF80C0FF);
        }

        /// <summary>
        /// Graphics.Clear fills the whole bitmap with the colour, and the using block disposes the
        /// Graphics before the save.
        /// </summary>
        static void SavePng(string name, int width, int height, uint color)
        {
            using(Bitmap bmp = new Bitmap(width, height))
            {
                using(Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.FromArgb(unchecked((int)color)));
                bmp.Save(Path.Combine(root, "win/" + name + ".png"), ImageFormat.Png);
            }
        }

        // ---- sounds: res/sfx/sfx_NAME.wav and res/music/NAME.ogg, silent ----

        static void WriteSounds()
        {
            // 22 effect names; each becomes res/sfx/sfx_NAME.wav.
            string[] sfx_names = { "cannon", "cannon_ball", "diamond", "door", "enemy_damage_1", "enemy_damage_2",
                "enemy_damage_3", "enemy_damage_4", "enemy_damage_5", "enemy_damage_6", "hero_damage_0", "hero_damage_1",
                "jump", "life", "new_ability", "scull", "seashell", "splash", "sword_0", "sword_1", "totem", "whale" };
            foreach(string name in sfx_names)
                SaveWav(Path.Combine(root, "res/sfx/sfx_" + name + ".wav"), 22050, 1, 2205);
            foreach(string name in new string[] { "menu", "boss", "final", "loc0", "loc1", "loc2" })
            {
                string wav = Path.Combine(root, "res/music/" + name + ".wav");
                // 44100 stereo samples at 44100 Hz last 1 s, which is 176400 bytes.
                SaveWav(wav, 44100, 2, 44100);
                // Process.Start throws if the encoder cannot be started. WaitForExit makes the
                // encoder finish reading the WAV before it is deleted, and the quotes keep paths
                // with spaces as single arguments.
                Process.Start("oggenc", "-Q -o \"" + Path.ChangeExtension(wav, ".ogg") + "\" \"" + wav + "\"").WaitForExit();
                // Only the .ogg file stays in res/music.
                File.Delete(wav);
            }
        }

        /// <summary>
        /// A 44-byte PCM WAV header followed by zero-valued 16-bit samples, which is silence; 2
        /// bytes per sample per channel.
        /// </summary>
        static void SaveWav(string path, int rate, int channels, int samples)
        {
            int data_size = samples * channels * 2;
            using(BinaryWriter wr = new BinaryWriter(File.Create(path)))
            {
                // Chars in BinaryWriter's default UTF-8 are one byte each for ASCII; writing the
                // string itself would add a length prefix.
                wr.Write("RIFF".ToCharArray());
                // The RIFF size excludes its first 8 bytes: 4 for WAVE, 24 for the fmt chunk with
                // its header, and 8 for the data header make 36, plus the data.
                wr.Write(36 + data_size);
                wr.Write("WAVEfmt ".ToCharArray());
                // The fmt chunk body is 16 bytes.
                wr.Write(16);
                wr.Write((short)1); //PCM
                wr.Write((short)channels);
                wr.Write(rate);
                // Byte rate: 44100 Hz stereo gives 176400.
                wr.Write(rate * channels * 2);
                // Block align is bytes per sample frame, 4 for stereo.
                wr.Write((short)(channels * 2));
                wr.Write((short)16);
                wr.Write("data".ToCharArray());
                wr.Write(data_size);
                // new byte[] is zero-filled.
                wr.Write(new byte[data_size]);
            }
        }

        // ---- locations: res/locations/N.loc ----

        const byte Empty = 0;
        /// <summary>
        /// Tile indices into the 256-entry property and colour tables that SaveLocation builds.
        /// </summary>
        const byte Water = 1;
        const byte Floor = 2;
        const byte Platform = 3;
        const byte Spike = 4;
        const byte WaterSurface = 8; // animated with tile 9
        const byte Gate = 254;

        /// <summary>
        /// Indexed [x, y]: 256 columns by 64 rows. A new array is all Empty (0).
        /// </summary>
        static byte[,] map;
        /// <summary>
        /// Rows of name, x, y, direction, pause and value. SaveLocation unboxes them with exact
        /// casts, so each must be a string, int, int, bool, int and int.
        /// </summary>
        static List<object[]> objects;

        /// <summary>
        /// A fresh map walled in Floor: rows 0-1 on top, columns 0-3 on the left, 252-255 on the
        /// right and rows 62-63 at the bottom.
        /// </summary>
        static void NewLocation()
        {
            map = new byte[256, 64];
            objects = new List<object[]>();
            Fill(0, 0, 255, 1, Floor);
            Fill(0, 0, 3, 63, Floor);
            Fill(252, 0, 255, 63, Floor);
            Fill(0, 62, 255, 63, Floor);
        }

        /// <summary>
        /// Both corners are inclusive, so Fill(27, 19, 27, 19) sets one tile. x1 &gt; x2 fills
        /// nothing, and an index outside the map throws IndexOutOfRangeException.
        /// </summary>
        static void Fill(int x1, int y1, int x2, int y2, byte tile)
        {
            for(int y = y1; y <= y2; y++)
                for(int x = x1; x <= x2; x++)
                    map[x, y] = tile;
        }

        // An object stands on the tile below (x, y); pause and value as the object reads them.
        static void AddObject(string name, int x, int y, bool direction, int pause, int value)
        {
            // The values are boxed here and unboxed in SaveLocation.
            objects.Add(new object[] { name, x, y, direction, pause, value });
        }

        /// <summary>
        /// Writes the map, 256 tile records, zeroed tables, the objects and then 256 colour blocks,
        /// in that fixed order.
        /// </summary>
        static void SaveLocation(int num)
        {
            byte[] properties = new byte[256];
            uint[] colors = new uint[256];
            // The tile class sits in the top three bits, so Water is 96, Floor 32, Platform 160
            // and Spike 128; the low bits stay zero except on the surface tile.
            properties[Water] = 3 << 5;
            colors[Water] = 0xFF2040C0;
            properties[Floor] = 1 << 5;
            colors[Floor] = 0xFF805020;
            properties[Platform] = 5 << 5;
            colors[Platform] = 0xFFC09050;
            properties[Spike] = 4 << 5;
            colors[Spike] = 0xFFB0B0B0;
            properties[WaterSurface] = (3 << 5) | 4 | 3; // water, 2 frames, slowest timer
            colors[WaterSurface] = 0xFF4060E0;
            // Tile 9, the surface's second frame, gets plain water properties.
            properties[WaterSurface + 1] = 3 << 5;
            colors[WaterSurface + 1] = 0xFF5070F0;
            properties[Gate] = 1 << 5;
            colors[Gate] = 0xFF500000;
            using(BinaryWriter wr = new BinaryWriter(File.Create(Path.Combine(root, "res/locations/" + num + ".loc"))))
            {
                // Four bytes, 0, 0, 255, 63, equal to the map's first and last column and row
                // indices.
                wr.Write((byte)0);
                wr.Write((byte)0);
                wr.Write((byte)255);
                wr.Write((byte)63);
                // Row by row, with y outer: 64 x 256 = 16384 bytes.
                for(int y = 0; y < 64; y++)
                    for(int x = 0; x < 256; x++)
                        wr.Write(map[x, y]);
                // 37 bytes per tile: 36 zero bytes, then its property byte.
                for(int i = 0; i < 256; i++)
                {
                    wr.Write(new byte[36]); //lighttable
                    wr.Write(properties[i]);
                }
                // 256 x 37 = 9472 zero bytes.
                wr.Write(new byte[256 * 37]); //palettetable
                // 136 zero bytes.
                wr.Write(new byte[34 * 4]); //time tables, no restore, no transform
                // The count is a single byte, so 256 objects would write 0; the largest location
                // here has 21.
                wr.Write((byte)objects.Count);
                foreach(object[] obj in objects)
                {
                    wr.Write((string)obj[0]);
                    wr.Write(new byte[4]);
                    // Tile coordinates fit a byte: x 0-255, y 0-63.
                    wr.Write((byte)(int)obj[1]);
                    wr.Write((byte)(int)obj[2]);
                    wr.Write((bool)obj[3]);
                    // Pause and value are truncated to a byte, so 170 fits but 256 would become 0.
                    wr.Write((byte)(int)obj[4]);
                    wr.Write((byte)(int)obj[5]);
                    wr.Write(new byte[4]);
                }
                wr.Write((byte)0); //bit_params
                for(int i = 0; i < 256; i++)
                {
                    // Tiles never given a colour, which covers every index but seven, get
                    // 0xFFD8B490. Each tile writes 256 ints of its colour, 65536 ints in all.
                    uint color = colors[i] == 0 ? 0xFFD8B490 : colors[i]; // 0xFFD8B490: transparent
                    for(int p = 0; p < 256; p++)
                        wr.Write(unchecked((int)color));
                }
            }
        }

        // The start: ground at row 20, everything of play from left to right.
        static void WriteLocation0()
        {
            NewLocation();
            // Solid ground from row 20 down to the bottom wall; objects at y 19 stand on it.
            Fill(0, 20, 255, 63, Floor);
            AddObject("Hero", 6, 19, false, 0, 0);
            AddObject("Skull", 10, 19, false, 0, 1);
            AddObject("Hero", 12, 19, false, 0, 1);
            AddObject("Bottle", 16, 19, false, 0, 0);
            AddObject("BlueDiamant", 20, 19, false, 0, 0);
            AddObject("GreenDiamant", 22, 19, false, 0, 0);
            AddObject("RedDiamant", 24, 19, false, 0, 0);
            // A one-tile step in row 19 leads up to the platform in row 17, columns 28-33; the
            // potion at y 16 stands on that platform.
            Fill(27, 19, 27, 19, Floor); // a step up to the platform
            Fill(28, 17, 33, 17, Platform);
            AddObject("RedPotion", 30, 16, false, 0, 0);
            AddObject("BluePotion", 36, 19, false, 0, 0);
            // Spikes replace columns 40-42 of the top ground row.
            Fill(40, 20, 42, 20, Spike);
            AddObject("Crabby", 50, 19, true, 0, 0);
            AddObject("Toothy", 64, 19, true, 0, 0);
            AddObject("Pinkstar", 78, 19, true, 0, 0);
            AddObject("Cannon", 92, 19, true, 0, 0);
            // Three totems stacked in column 104 at rows 19, 18 and 17, with pauses stepping by
            // 85: 0, 85, 170.
            AddObject("Totem3", 104, 19, true, 0, 1);
            AddObject("Totem2", 104, 18, true, 85, 1);
            AddObject("Totem1", 104, 17, true, 170, 1);
            // A two-row pool replaces the ground at columns 116-125. The seashell at y 21 stands
            // on the ground that continues at row 22.
            Fill(116, 20, 125, 20, WaterSurface);
            Fill(116, 21, 125, 21, Water);
            AddObject("Seashell", 121, 21, true, 64, 0);
            // The two doors differ in pause (1 and 2), and each has a Hero entry two columns to
            // its right, with value 2 or 3.
            AddObject("Door", 140, 19, false, 1, 0);
            AddObject("Hero", 142, 19, false, 0, 2);
            AddObject("Door", 150, 19, false, 2, 0);
            AddObject("Hero", 152, 19, false, 0, 3);
            SaveLocation(0);
        }

        // BigGuy's arena: its doorways at x 60 and 77, rows 26-27, as BigGuy closes and opens them.
        static void WriteLocation1()
        {
            NewLocation();
            // Ground from row 28, so objects at y 27 stand on it.
            Fill(0, 28, 255, 63, Floor);
            AddObject("Door", 8, 27, false, 0, 2);
            AddObject("Hero", 10, 27, false, 0, 0);
            // Ceiling in row 20 over columns 60-77, walls down to row 25, and tiles 196, 212, 197
            // and 213 in rows 26-27. SaveLocation gives those indices no properties or colour, so
            // they save with property 0 and the placeholder colour.
            Arena(60, 77, 20, 26, new byte[] { 196, 212, 197, 213 });
            AddObject("BigGuy", 70, 27, true, 0, 0);
            SaveLocation(1);
        }

        // Captain's arena (doorways x 41 and 58, rows 25-26), then a shaft down to the pool where
        // Whale swims in its arena (doorways x 109 and 126, rows 60-61, water).
        static void WriteLocation2()
        {
            NewLocation();
            // Ground from row 27, so objects at y 26 stand on it.
            Fill(0, 27, 255, 63, Floor);
            AddObject("Door", 8, 26, false, 0, 3);
            AddObject("Hero", 10, 26, false, 0, 0);
            // The same doorway tiles as location 1, with their order switched: 213 and 197 on the
            // left, 212 and 196 on the right.
            Arena(41, 58, 19, 25, new byte[] { 213, 197, 212, 196 });
            AddObject("Captain", 50, 26, true, 0, 0);
            // Clears a shaft through columns 70-75 from the ground surface down to row 49, where
            // the pool's surface begins.
            Fill(70, 27, 75, 49, Empty);
            Fill(70, 50, 140, 50, WaterSurface);
            // The water reaches row 61, just above the bottom wall at row 62.
            Fill(70, 51, 140, 61, Water);
            // An arena inside the pool: ceiling in row 55 and walls through row 59. The doorways
            // are plain water, so the opening stays open water.
            Arena(109, 126, 55, 60, new byte[] { Water, Water, Water, Water });
            // At y 61 the whale rests on the bottom wall at row 62.
            AddObject("Whale", 117, 61, true, 0, 0);
            SaveLocation(2);
        }

        // A boss's arena: a ceiling at row top over columns left to right, its walls down to the doorways
        // at rows gate_y and gate_y+1, which hold the tiles given: left top, left bottom, right top, right bottom.
        static void Arena(int left, int right, int top, int gate_y, byte[] doorways)
        {
            // Needs gate_y > top for the walls to have height, gate_y + 1 within the map, and four
            // doorway tiles; the doorway tiles overwrite whatever the map held there.
            Fill(left, top, right, top, Floor);
            Fill(left, top, left, gate_y - 1, Floor);
            Fill(right, top, right, gate_y - 1, Floor);
            map[left, gate_y] = doorways[0];
            map[left, gate_y + 1] = doorways[1];
            map[right, gate_y] = doorways[2];
            map[right, gate_y + 1] = doorways[3];
        }
    }
}
