/*
 * Runs a tile-based platformer inside an OpenTK window at 50 updates per second. OnUpdateFrame
 * reads the keyboard and the XInput pad into key bitmasks, UpdateGame runs and draws the current
 * mode (menu, play, map, ending or demo stop) with immediate-mode OpenGL, and then the frame is
 * swapped. A location is loaded from a binary .loc file into a tile map and a flat list of
 * GameObject entries, and each entry's Name id picks the behaviour method that runs it every
 * update; objects far from the hero are parked and respawned later. Animation frames carry event
 * names that DoEvent turns into hits, shots, door transitions and destruction, so part of the
 * gameplay timing lives in the animation data. Progress goes to one save file on every location
 * load and every boss defeat, and LoadGame reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using System.Drawing;
using SharpDX.XInput;
using OpenTK.Input;

namespace Game
{
    /// <summary>
    /// The window object owns all game state. The Sleep calls made around music changes and the
    /// ending stop the whole update loop while they wait.
    /// </summary>
    class Game : GameWindow
    {
        /// <summary>
        /// Type ids stored in GameObject.Name. Ids 1 to 23 come from level files through
        /// objects_names, and their order matters because the code tests ranges. Ids from idCrabby
        /// up to, but not including, idBlueDiamant are hittable foes that SpawnObject turns toward
        /// the hero. Ids below idCannon are the walking enemies that get turned round when hit.
        /// Name 0 marks an object for removal.
        /// </summary>
        const int idHero = 1;
        const int idCrabby = 2;
        const int idToothy = 3;
        const int idPinkstar = 4;
        const int idCannon = 5;
        const int idSeashell = 6;
        const int idTotem1 = 7;
        const int idTotem2 = 8;
        const int idTotem3 = 9;
        const int idBall = 10;
        const int idWoodSpike = 11;
        const int idPearl = 12;
        const int idBigGuy = 13;
        const int idWhale = 14;
        const int idCaptain = 15;
        const int idBlueDiamant = 16;
        const int idGreenDiamant = 17;
        const int idRedDiamant = 18;
        const int idSkull = 19;
        const int idBottle = 20;
        const int idDoor = 21;
        const int idBluePotion = 22;
        const int idRedPotion = 23;

        /// <summary>
        /// Ids from 249 up are never read from level files; only objects created at run time get
        /// them (banner, status bar parts, shots, debris, bubbles and dust).
        /// </summary>
        const int idBanner = 249;
        const int idStatusbar = 250;
        const int idStatusbarDigits = 251;
        const int idBullet = 252;
        const int idFragment = 253;
        const int idBubble = 254;
        const int idDust = 255;

        /// <summary>
        /// Collision kinds held in the top three bits of each tiles_property byte and read as
        /// (property &gt;&gt; 5) &amp; 7 by GetProperty and UpdateMap; three bits allow exactly
        /// these eight values.
        /// </summary>
        const int isEmpty = 0;
        const int isFloor = 1;
        const int isLadder = 2;
        const int isWater = 3;
        const int isSpike = 4;
        const int isPlatform = 5;
        const int isRails = 6;
        const int isShift = 7;

        /// <summary>
        /// Full hero life. It is also the length in pixels of the life bar that DrawGameObject
        /// paints from screen x 34, so changing it changes the bar's extent too.
        /// </summary>
        const int max_hero_life = 58;
        /// <summary>
        /// Starting treasure count. It must fit the three digits that UpdateStatusBar shows and the
        /// UInt16 that SaveState writes.
        /// </summary>
        const int max_diamants = 666;

        /// <summary>
        /// Maps the object names stored in .loc files to type ids; StartGame fills it once. A name
        /// missing from it makes the indexer in LoadLocation throw KeyNotFoundException.
        /// </summary>
        private Dictionary<String, int> objects_names = new Dictionary<String, int>();
        /// <summary>
        /// Every object of the current location in file order, then the status bar parts, then
        /// anything created at run time. UpdatePlatformer walks it by index and removes entries
        /// whose Name has become 0; DrawGameObjects draws from it.
        /// </summary>
        private List<GameObject> game_objects = new List<GameObject>();

        /// <summary>
        /// Colour last applied by SetBorder; the whole back buffer is cleared to it, so it shows
        /// wherever nothing else is drawn.
        /// </summary>
        public static System.Drawing.Color BorderColor = System.Drawing.Color.Black;

        /// <summary>
        /// Holds one of the *_mode constants below; UpdateGame switches on it every update.
        /// </summary>
        private int game_mode;

        const int menu_mode = 0;
        const int confirm_mode = 1;
        const int platformer_mode = 2;
        const int map_mode = 3;
        const int final_mode = 4;
        const int stop_game_mode = 5;

        /// <summary>
        /// Index of the loaded .loc file, also the first index into collected_diamants (0 to 5).
        /// current_slot selects which hero entry in that file becomes the player.
        /// </summary>
        private int current_location;
        private int current_slot;
        /// <summary>
        /// Name of the location's music, kept so the menu and the boss code can restart it after
        /// other tracks.
        /// </summary>
        private string current_music;

        /// <summary>
        /// Tile numbers indexed [x, y], each 0 to 255 and used both as the tileset index and as the
        /// tiles_property index. GetProperty, UpdateMap and CorrectXYHome assume 64 rows.
        /// </summary>
        private int[,] location;
        private int loc_width;
        private int loc_height;

        /// <summary>
        /// Camera: world pixel coordinates of the view's top-left corner. Tiles and sprites
        /// subtract them when drawn, and CorrectXYHome clamps them.
        /// </summary>
        private int x_home;
        private int y_home;

        /// <summary>
        /// Animation sets loaded by LoadAnimationsProject and looked up by name through
        /// FindObjectAnimation; GameObject.Animations points into this list.
        /// </summary>
        private List<ObjectAnimation> ObjectAnimations = new List<ObjectAnimation>();

        /// <summary>
        /// Frame counter that wraps at 256 and advances once per drawn frame, in
        /// UpdatePlatformerView or DrawWater. Behaviours test its low bits for periodic actions;
        /// for example (game_cicle_counter &amp; 15)==0 releases a bubble every 16 frames.
        /// </summary>
        private int game_cicle_counter;

        /// <summary>
        /// The player's object. LoadLocation replaces it on every load and copies the old Life
        /// across. The status bar objects are recreated on the same load.
        /// </summary>
        private GameObject hero_object;
        private GameObject status_bar;
        private GameObject last_diamant;

        /// <summary>
        /// Treasures still to find; when it reaches 0 the ending starts. last_diamant_num (0 blue,
        /// 1 green, 2 red) picks the status bar icon. collected_diamants[location, n] marks the
        /// n-th treasure, in that location's file order, as taken.
        /// </summary>
        private int left_treasure_count;
        private int last_diamant_num;
        private bool[,] collected_diamants;

        /// <summary>
        /// While true, the menu and ending backgrounds carry screen animation 5, and defeating
        /// BigGuy ends the game instead of opening the way on.
        /// </summary>
        private bool demo_version = true;

        /// <summary>
        /// Bit 1 is BigGuy, bit 2 the Whale and bit 4 the Captain; a set bit keeps that boss out of
        /// every later load. boss_mode is true while a fight has closed the arena, and it selects
        /// the boss track when play resumes from the menu.
        /// </summary>
        private byte beaten_bosses;
        private bool boss_mode;

        /// <summary>
        /// One texture per tile number, rebuilt from each .loc file. tiles_property holds the
        /// matching byte: collision kind in bits 5 to 7 and animation settings in bits 0 to 4 (see
        /// UpdatePlatformerView).
        /// </summary>
        Texture[] tileset = new Texture[256];
        private byte[] tiles_property = new byte[256];

        /// <summary>
        /// Sky, sea and four wave strips shared by the menu, ending and play views. back_xoffset
        /// scrolls the sky one pixel every second update and wraps at 256, the width at which the
        /// sky is drawn twice side by side.
        /// </summary>
        private Texture back_top;
        private Texture back_bottom;
        private Texture back_bottom2;

        private Texture wave_0;
        private Texture wave_1;
        private Texture wave_2;
        private Texture wave_3;
        private int back_xoffset;

        /// <summary>
        /// Full-screen pictures and overlays from Screens.smproj, drawn by animation index through
        /// DrawScreen.
        /// </summary>
        private ScreensProject Screens;

        /// <summary>
        /// Runs the action named by an animation frame's Event string. PlayAnimation calls it when
        /// an object steps into such a frame, so the moment of a hit, shot or door change is set by
        /// the animation data. obj is the object whose animation fired.
        /// </summary>
        private void DoEvent(GameObject obj, string event_name)
        {
            GameObject new_obj;
            switch(event_name)
            {
                // DrawGameObjects draws priority 0 before priority 1, so this puts the hero behind
                // the opening door.
                case "event_door_open":
                    hero_object.Priority=0;
                    near_door.Priority=1;
                    break;
                // A door keeps its target location in Pause and its target slot in Value, both
                // read from the level file. LoadLocation then saves and rebuilds the object list,
                // so none of the old objects stay in play after this.
                case "event_door_close":
                    current_location=near_door.Pause;
                    current_slot=near_door.Value;
                    LoadLocation();
                    break;
                case "event_rundust":
                    if(GetProperty(obj, 0,-1)!=isWater) //если не в воде
                        CreateDust(obj, "RunDust",0);
                    break;
                // A strike by obj: every living hittable object that obj faces and that lies
                // within 48 pixels horizontally loses one life. The vertical reach is 24 pixels,
                // or 16 for totems.
                case "event_enemyhit":
                    foreach(GameObject target_obj in game_objects)
                    {
                        if((target_obj!=obj) //if not its self
                            && (target_obj.Name!=0) //if target object  is not empty
                            && (target_obj.Name>=idCrabby)
                            && (target_obj.Name<idBlueDiamant)
                            && (target_obj.Life!=0)) //if is enemy
                        {
                            int max_ydist = 24;
                            if ((target_obj.Name == idTotem1) || (target_obj.Name == idTotem2) || (target_obj.Name == idTotem3))
                                max_ydist = 16;
                        
                            if(SeeToObject(obj, target_obj) && (GetYDist(target_obj)<max_ydist) && (GetXDist(target_obj)<48))
                            {
                                string anim="EnemyDamage";
                                // Walking enemies turn to face the attacker.
                                if(target_obj.Name<idCannon)
                                    target_obj.Direction=!obj.Direction;
                                // A hit that leaves 0 life plays the critical animation. Dying
                                // afterwards is handled by each behaviour method, which checks
                                // Life.
                                target_obj.Life--;
                                if(target_obj.Life==0)
                                    anim="EnemyCriticalDamage";
                                InitAnimation(target_obj, anim,true);
                                // Keeps the behaviour method from replacing the damage animation;
                                // PlayAnimation clears the flag once the animation stops.
                                target_obj.NoInterruptAnim=true;
                                // Knockback, except for the whale or a target already being
                                // thrown. The target faces the attacker and gets XAccel -4, which
                                // MoveObject turns into backward motion while it is airborne.
                                // BigGuy and Captain answer a landing with XAccel -4 by
                                // counterattacking.
                                if((target_obj.Name!=idWhale)&&(target_obj.XAccel==0))
                                {
                                    target_obj.Direction=!obj.Direction;
                                    target_obj.YAccel=-10;
                                    target_obj.XAccel=-4;
                                }
                                // Sound for any hittable type not listed below.
                                sfx dmg_sfx=sfx.cannon;
                                switch(target_obj.Name)
                                {
                                    case idCannon:
                                    case idTotem1:
                                    case idTotem2:
                                    case idTotem3:
                                        dmg_sfx=sfx.enemy_damage_5;
                                        if(target_obj.Life==0)
                                        {
                                            dmg_sfx=sfx.enemy_damage_6;
                                        }
                                        break;
                                    case idWhale: 
                                        dmg_sfx=sfx.enemy_damage_1; 
                                        break;
                                    case idCrabby:
                                    case idBigGuy:
                                    case idCaptain:
                                        dmg_sfx=sfx.enemy_damage_2;
                                        break;
                                    case idToothy:
                                        dmg_sfx=sfx.enemy_damage_3;
                                        break;
                                    case idPinkstar:
                                        dmg_sfx=sfx.enemy_damage_4;
                                        break;
                                }
                                InitSFX(dmg_sfx,true);
                            }
                        }
                    }
                    break;
                // The enemy stops being updated and drawn. SpawnObject will not revive it while
                // AlreadyCreated is set, that is, until the hero has gone far away.
                case "event_enemydead":
                    obj.NoActivated=true;
                    break;
                // Hits the hero only if obj faces them and they are within 40 pixels;
                // event_roundhit ignores facing.
                case "event_hit":
                    DamageHero(obj, 40, false);
                    break;
                case "event_roundhit":
                    DamageHero(obj, 40, true);
                    break;
                // Moves a star enemy from its wind-up (Status 1) to rolling (Status 2) and lets
                // Enemy pick animations again.
                case "event_starattack":
                    obj.Status++;
                    obj.NoInterruptAnim=false;
                    break;
                // Spawns a shot 20 pixels ahead of the shooter and 6 pixels up. Value 255 is its
                // lifetime in updates, about 5 seconds, and Bullet counts it down. The shot shares
                // the shooter's animation set, so each shooter's set needs CannonBullet and the
                // bullet fragment animations.
                case "event_fire":
                    new_obj=CreateObject();
                    new_obj.Name=idBullet;
                    new_obj.Direction=obj.Direction;
                    int fire_x=20;
                    if(new_obj.Direction) fire_x=-fire_x; 
                    new_obj.X=obj.X+fire_x;
                    new_obj.Y=obj.Y-6;
                    new_obj.Value=255;
                    new_obj.Animations=obj.Animations;
                    if(obj.Name==idCannon)
                    {
                        // Only cannon shots explode on impact, because Bullet checks Status. The
                        // camera is pushed 3 pixels down, and ScrollPlatformerView eases it back,
                        // which gives a short jolt.
                        new_obj.Status=255;
                        y_home=y_home+3;
                    }
                    InitAnimation(new_obj,"CannonBullet",true);
                    sfx fire_sfx=sfx.cannon;
                    switch(obj.Name)
                    {
                        case idTotem1:
                        case idTotem2:
                        case idTotem3:
                            fire_sfx=sfx.totem;
                            break;
                        case idSeashell:
                            fire_sfx=sfx.seashell;
                            break;
                        case idCannon:
                            fire_sfx=sfx.cannon;
                            SetVibration(10000,50000,10);
                            break;
                    }
                    InitSFX(fire_sfx,true);
                    break;
                // Leaves the object inactive and throws three fragments. Totems with the same
                // Value form a stack: breaking a Totem3 drops its Totem2 and Totem1 by 21 pixels,
                // and breaking a Totem2 drops its Totem1.
                case "event_destroy":
                    obj.NoActivated=true;
                    CreateFragment(obj,"CannonFragment1");
                    CreateFragment(obj,"CannonFragment2");
                    CreateFragment(obj,"CannonFragment3");
                    if(obj.Name==idTotem3)
                    {
                        foreach(GameObject target_obj in game_objects)
                        {
                            if((obj.Value==target_obj.Value) && ((target_obj.Name==idTotem2)||(target_obj.Name==idTotem1)))
                            {
                                target_obj.Y=target_obj.Y+21;
                            }
                        }
                    }
                    else if(obj.Name==idTotem2)
                    {
                        foreach(GameObject target_obj in game_objects)
                            {
                            if((obj.Value==target_obj.Value) && (target_obj.Name==idTotem1))
                            {
                                target_obj.Y=target_obj.Y+21;
                            }
                        }
                    }
                    break;
                default:
                    Title="Error event!";
                    while(true);
            }
        }

        /// <summary>
        /// Bit flags for the eight game keys. Keyboard and pad each keep their own byte and GetKey
        /// ORs them, so either device can press any key.
        /// </summary>
        const byte Key_Right=0x01;
        const byte Key_Left=0x02;
        const byte Key_Down=0x04;
        const byte Key_Up=0x08;
        const byte Key_Fire=0x10;
        const byte Key_Jump=0x20;
        const byte Key_Map=0x40;
        const byte Key_Pause=0x80;

        /// <summary>
        /// Current and previous key bytes. The previous ones are copied after UpdateGame, so
        /// GetKey(k) &amp;&amp; !GetLastKey(k) is true on exactly one update per press.
        /// </summary>
        private byte PressedKeysStatus = 0;
        private byte LastPressedKeysStatus = 0;

        private byte GamepadStatus = 0;
        private byte LastGamepadStatus = 0;

        /// <summary>
        /// Update counter that wraps at 256 and advances on every update in every mode; it times
        /// blinking and screen animations.
        /// </summary>
        private int interrupt_counter = 0;

        /// <summary>
        /// True until a game is started or loaded after launch, and set again after the ending.
        /// While it is true, the menu treats 'continue' as loading the save file rather than
        /// resuming.
        /// </summary>
        private bool first_time_after_run = true;

        /// <summary>
        /// Last raw key pressed, before remapping; read by the menu, the ending and the life refill
        /// sequence. It stays set while the key is held, and releasing any key clears it.
        /// </summary>
        private Key pressed_key = 0;

        /// <summary>
        /// Updates left before the ending accepts a key.
        /// </summary>
        private int final_mode_pause = 0;

        /// <summary>
        /// Updates per second passed to GameWindow.Run; every frame-count timing in this class
        /// assumes it.
        /// </summary>
        const float UpdateRate = 50.0f;
        /// <summary>
        /// Size of the orthographic view in logical pixels, set in OnResize. It is at least
        /// winWidth by winHeight, and larger along one axis when the window's aspect ratio differs.
        /// </summary>
        float ProjectionWidth = 0;
        float ProjectionHeight = 0;

        /// <summary>
        /// XInput pad one. Its state is polled every update, and vibration is sent only while it is
        /// connected.
        /// </summary>
        private static Controller x_input_controller;
        private static Gamepad x_input_gamepad;

        /// <summary>
        /// Opens an 800 by 600 window, builds the 512-colour palette and a 1 by 1 texture per
        /// colour for point and rectangle drawing, then loads all resources through StartGame.
        /// StartGame runs here, before OnLoad turns on texturing and blending.
        /// </summary>
        public Game()
            : base(800, 600, GraphicsMode.Default, "Treasure hunters")
        {
            x_input_controller = new Controller(UserIndex.One);
            InitPalette();
            palette_statistics[214]++;
            palette_statistics[178]++;
            palette_statistics[402]++;
            VSync = VSyncMode.On;
            Icon = Properties.Resources.game_icon;
            // One bitmap is reused: each colour is written into its single pixel and then turned
            // into palette_points[i].
            Bitmap one_pixel_img=new Bitmap(1,1);
            for(int i=0; i<512; i++)
            {
                one_pixel_img.SetPixel(0,0,palette[i]);
                palette_points[i]=new Texture(one_pixel_img);
            }
            StartGame();
        }

        /// <summary>
        /// Alpha blending lets the transparent margins and pixels of sprites and tiles show what
        /// was drawn behind them.
        /// </summary>
        protected override void OnLoad(EventArgs E)
        {
            base.OnLoad(E);
            GL.Enable(EnableCap.Texture2D);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
        }

        /// <summary>
        /// Maximising goes straight to fullscreen. The border colour is applied again, because
        /// SetBorder also clears the buffer.
        /// </summary>
        protected override void OnWindowStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Fullscreen;
            SetBorder(255);
            base.OnWindowStateChanged(e);
        }

        /// <summary>
        /// Fits the logical screen into the window without distortion. For an 800 by 600 client the
        /// width is 288 and the height 216; that is under 224, so the height becomes 224 and the
        /// width 224*800/600, about 298.7. The drawing methods then centre the 288 by 224 area
        /// using (ProjectionWidth - winWidth)/2 and (ProjectionHeight - winHeight)/2.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width, ClientRectangle.Height);
            ProjectionWidth = winWidth;
            ProjectionHeight = ((float)ClientRectangle.Height / (float)ClientRectangle.Width) * ProjectionWidth;
            if (ProjectionHeight < winHeight)
            {
                ProjectionHeight = winHeight;
                ProjectionWidth = ((float)ClientRectangle.Width / (float)ClientRectangle.Height) * ProjectionHeight;

            }

            // Negative sizes flip the axes, and the translation moves the origin to a corner. All
            // drawing code relies on (0,0) being the top-left with y growing downward.
            OpenTK.Matrix4 Projection = OpenTK.Matrix4.CreateOrthographic(-ProjectionWidth, -ProjectionHeight, -1, 1);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref Projection);
            GL.Translate(ProjectionWidth / 2, -ProjectionHeight / 2, 0);
            // The client area is never allowed below one screen pixel per logical pixel.
            if (this.ClientSize.Width < winWidth)
            {
                this.ClientSize = new Size(winWidth, this.ClientSize.Height);
            }

            if (this.ClientSize.Height < winHeight)
            {
                this.ClientSize = new Size(this.ClientSize.Width, winHeight);
            }
        }

        /// <summary>
        /// One game tick: poll the pad, run the current mode (which also draws), keep this tick's
        /// keys as 'last', count down vibration and present the frame. OnRenderFrame adds nothing,
        /// so drawing happens at the update rate.
        /// </summary>
        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            Matrix4 ModelView = Matrix4.LookAt(Vector3.Zero, Vector3.UnitZ, Vector3.UnitY);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadMatrix(ref ModelView);

            // sfx_play_counter is lowered before any sound can start this tick; see InitSFX.
            interrupt_counter=(interrupt_counter+1)&255;
            if(sfx_play_counter!=0) sfx_play_counter--;

            // The pad byte is rebuilt from scratch each tick, so a disconnected pad reads as no
            // keys held.
            GamepadStatus=0;
            if (x_input_controller.IsConnected)
            {
                x_input_gamepad = x_input_controller.GetState().Gamepad;

                // A stick pushed beyond 15000 of its ±32767 range counts like the matching D-pad
                // direction.
                if((x_input_gamepad.LeftThumbY > 15000) || ((x_input_gamepad.Buttons & GamepadButtonFlags.DPadUp)!=0)) GamepadStatus |= Key_Up;
                if((x_input_gamepad.LeftThumbY < -15000) || ((x_input_gamepad.Buttons & GamepadButtonFlags.DPadDown)!=0)) GamepadStatus |= Key_Down;
                if((x_input_gamepad.LeftThumbX < -15000) || ((x_input_gamepad.Buttons & GamepadButtonFlags.DPadLeft)!=0)) GamepadStatus |= Key_Left;
                if((x_input_gamepad.LeftThumbX > 15000) || ((x_input_gamepad.Buttons & GamepadButtonFlags.DPadRight)!=0)) GamepadStatus |= Key_Right;
                if((x_input_gamepad.Buttons & (GamepadButtonFlags.X | GamepadButtonFlags.Y))!=0) {GamepadStatus |= Key_Map;}
                if((x_input_gamepad.Buttons & GamepadButtonFlags.A)!=0) {GamepadStatus |= Key_Fire;}
                if((x_input_gamepad.Buttons & GamepadButtonFlags.B)!=0) {GamepadStatus |= Key_Jump;}
                if((x_input_gamepad.Buttons & (GamepadButtonFlags.Back | GamepadButtonFlags.Start))!=0) {GamepadStatus |= Key_Pause;}
            }

            UpdateGame();
            // Must come after UpdateGame, because behaviours compare the current keys with the
            // last ones to find new presses.
            LastPressedKeysStatus=PressedKeysStatus;
            LastGamepadStatus=GamepadStatus;
            // vibration_time counts ticks; at zero both motors are stopped.
            if(vibration_time!=0)
            {
                vibration_time--;
                if(vibration_time==0)
                {
                    SetVibration(0,0,0);
                }
            }
            SwapBuffers();
        }

        /// <summary>
        /// Arrow keys and Escape are first translated to the remappable keys in KeysMap, so both
        /// sets drive the same flags. Up, and KeysMap[3], set both Key_Up and Key_Jump; Hero
        /// separates the two near doors.
        /// </summary>
        protected override void OnKeyDown(KeyboardKeyEventArgs e)
        {
            Key temp_key=e.Key;
            pressed_key=temp_key;
            if(temp_key==Key.Right) temp_key=KeysMap[0];
            if(temp_key==Key.Left) temp_key=KeysMap[1];
            if(temp_key==Key.Down) temp_key=KeysMap[2];
            if(temp_key==Key.Up) temp_key=KeysMap[3];
            if(temp_key==Key.Escape) temp_key=KeysMap[6];
            if(temp_key==KeysMap[0]) PressedKeysStatus|=Key_Right;
            if(temp_key==KeysMap[1]) PressedKeysStatus|=Key_Left;
            if(temp_key==KeysMap[2]) PressedKeysStatus|=Key_Down;
            if(temp_key==KeysMap[3]) PressedKeysStatus|=Key_Up|Key_Jump;
            if(temp_key==KeysMap[4]) PressedKeysStatus|=Key_Map;
            if(temp_key==KeysMap[5]) PressedKeysStatus|=Key_Fire;
            if(temp_key==KeysMap[6]) PressedKeysStatus|=Key_Pause;
            // Alt+Enter toggles fullscreen and Alt+F4 closes the window, whatever the game mode.
            if (e.Alt && e.Key == Key.Enter)
            {
                if (WindowState == WindowState.Fullscreen) WindowState = WindowState.Normal;
                else WindowState = WindowState.Fullscreen;
            }
            
            if (e.Alt && e.Key == Key.F4)
                Close();
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Clears the flags for both the remapped key and its arrow or Escape alias. Releasing any
        /// key resets pressed_key, even while another key is still down.
        /// </summary>
        protected override void OnKeyUp(KeyboardKeyEventArgs e)
        {
            pressed_key=0;
            if(e.Key==KeysMap[0]) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Right);
            if(e.Key==KeysMap[1]) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Left);
            if(e.Key==KeysMap[2]) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Down);
            if(e.Key==KeysMap[3]) PressedKeysStatus= (byte)(PressedKeysStatus & ~(Key_Up|Key_Jump));
            if(e.Key==KeysMap[4]) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Map);
            if(e.Key==KeysMap[5]) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Fire);
            if(e.Key==KeysMap[6]) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Pause);
            if(e.Key==Key.Right) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Right);
            if(e.Key==Key.Left) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Left);
            if(e.Key==Key.Down) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Down);
            if(e.Key==Key.Up) PressedKeysStatus= (byte)(PressedKeysStatus & ~(Key_Up|Key_Jump));
            if(e.Key==Key.Escape) PressedKeysStatus= (byte)(PressedKeysStatus & ~Key_Pause);
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Any click returns the window from fullscreen to normal.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            WindowState = WindowState.Normal;
            base.OnMouseDown(e);
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);
        }

        /// <summary>
        /// Starts the ending. The save is deleted so the next 'continue' starts afresh, the play
        /// area stays blank for two seconds, and final_mode_pause of 150 ignores keys for 3
        /// seconds.
        /// </summary>
        private void InitFinal()
        {
            File.Delete(saves_file_name);
            System.Threading.Thread.Sleep(500);//wait released ogg
            ClearScreen();
            SwapBuffers();
            System.Threading.Thread.Sleep(2000);
            final_mode_pause = 150;
            game_mode = final_mode;
            InitMusic("final");
        }

        /// <summary>
        /// Once the pause is over, any held key returns to the menu. first_time_after_run is set so
        /// that 'continue' goes through LoadGame, which finds no save and starts a new game. Until
        /// then the ending shows screen animations 3 and 4 over the water.
        /// </summary>
        private void UpdateFinal()
        {
            if(final_mode_pause!=0)
            {
                final_mode_pause--;
            }
            if((final_mode_pause==0) && (pressed_key!=0))
            {
                ClearScreen();
                SwapBuffers();
                System.Threading.Thread.Sleep(2000);
                first_time_after_run=true;
                InitMenu();
            }
            else
            {
                DrawWater(3);
            }
        }

        /// <summary>
        /// Appends a blank object (Name 0, all fields default) to game_objects. Callers must set
        /// Name, otherwise UpdatePlatformer removes the object on its next pass.
        /// </summary>
        private GameObject CreateObject()
        {
            GameObject new_obj=new GameObject();
            game_objects.Add(new_obj);
            return new_obj;
        }

        /// <summary>
        /// Reads ../res/animations/&lt;name&gt;.scproj with BinaryReader (length-prefixed strings,
        /// little-endian Int32). The layout is a version string; a sprite count, then for each
        /// sprite its name, one ignored byte, width, height and width*height ARGB pixels row by
        /// row; then an animation count, each animation with a name, frames and a loop flag. A
        /// frame lists sprites by name with offsets, eight box values, a duration in updates and a
        /// DoEvent name. A missing file or one that ends early throws.
        /// </summary>
        private void LoadAnimationsProject(string name)
        {
            ObjectAnimation new_proj=new ObjectAnimation();
            new_proj.Name=name;
            string proj_path="../res/animations/"+name+".scproj";
            BinaryReader br_proj=new BinaryReader(File.Open(proj_path, FileMode.Open));
            br_proj.ReadString();//version
            new_proj.Sprites.Clear();
            int new_sprites_count=br_proj.ReadInt32();
            for(int i=0;i<new_sprites_count;i++)
            {
                ObjectAnimation.Sprite new_sprite=new ObjectAnimation.Sprite(); 
                new_sprite.Name=br_proj.ReadString();
                br_proj.ReadByte();
                new_sprite.Width=br_proj.ReadInt32();
                new_sprite.Height=br_proj.ReadInt32();
                // Each image gets a one-pixel transparent margin on every side; pixel (x, y) goes
                // to (x+1, y+1).
                Bitmap new_img=new Bitmap(new_sprite.Width+2,new_sprite.Height+2);
                new_img.MakeTransparent();
                for(int y=0; y<new_sprite.Height;y++)
                {
                    for(int x=0; x<new_sprite.Width; x++)
                        new_img.SetPixel(x+1,y+1,RegColor(Color.FromArgb(br_proj.ReadInt32())));
                }
                new_sprite.ImageNormal=new Texture(new_img);
                // The flipped copy is drawn when an object faces left (Direction true).
                new_img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                new_sprite.ImageMirror=new Texture(new_img);
                new_proj.Sprites.Add(new_sprite);
            }
            new_proj.Animations.Clear();
            int animations_count=br_proj.ReadInt32();
            for(int i=0;i<animations_count;i++)
            {
                ObjectAnimation.Animation new_anim=new ObjectAnimation.Animation();
                new_anim.Name=br_proj.ReadString();
                int frames_count=br_proj.ReadInt32();
                new_anim.Frames=new List<ObjectAnimation.Frame>();
                for(int j=0; j<frames_count; j++)
                {
                    ObjectAnimation.Frame new_frame=new ObjectAnimation.Frame();
                    int elements_count=br_proj.ReadInt32();
                    new_frame.Composition=new List<ObjectAnimation.CompositionElement>();
                    for(int k=0; k<elements_count; k++)
                    {
                        ObjectAnimation.CompositionElement new_element=new ObjectAnimation.CompositionElement();
                        // Sprite names resolve against the sprites just read from this file; an
                        // unknown name gives null.
                        new_element.ElemSprite=FindSprite(br_proj.ReadString(),new_proj);
                        new_element.XOffset=br_proj.ReadInt32();
                        new_element.YOffset=br_proj.ReadInt32();
                        // Per-element flag, read and ignored.
                        br_proj.ReadBoolean();
                        new_frame.Composition.Add(new_element);
                    }
                    new_frame.DX1=br_proj.ReadInt32();
                    new_frame.DY1=br_proj.ReadInt32();
                    new_frame.DX2=br_proj.ReadInt32();
                    new_frame.DY2=br_proj.ReadInt32();
                    new_frame.HX1=br_proj.ReadInt32();
                    new_frame.HY1=br_proj.ReadInt32();
                    new_frame.HX2=br_proj.ReadInt32();
                    new_frame.HY2=br_proj.ReadInt32();
                    new_frame.Time=br_proj.ReadInt32();
                    new_frame.Event=br_proj.ReadString();
                    new_anim.Frames.Add(new_frame);
                }
                new_anim.Loop=br_proj.ReadBoolean();
                new_proj.Animations.Add(new_anim);
            }
            br_proj.Close();
            ObjectAnimations.Add(new_proj);
        }

        /// <summary>
        /// Linear search by exact name: the first match wins, and null is returned when there is
        /// none.
        /// </summary>
        private ObjectAnimation.Sprite FindSprite(string name, ObjectAnimation anim)
        {
            foreach(ObjectAnimation.Sprite temp_sprite in anim.Sprites)
                if(temp_sprite.Name==name) return temp_sprite;
            return null;
        }

        /// <summary>
        /// Switches obj to the named animation of its set, at frame 0 with that frame's duration.
        /// Without hard_enable, asking for the animation already running does nothing, so
        /// behaviours can call this every update without restarting it; hard_enable restarts it.
        /// Frame 0's event is not fired here, only on frames that PlayAnimation steps into.
        /// </summary>
        private void InitAnimation(GameObject obj, string name, bool hard_enable)
        {
            int anim_counter=0;
            bool exists=false;
            foreach(ObjectAnimation.Animation anim in obj.Animations.Animations)
            {
                if(anim.Name==name)
                {
                    exists=true;
                    if(((obj.CurrentAnimation!=anim_counter))||hard_enable)
                    {
                        obj.CurrentAnimation=(byte)anim_counter;
                        obj.Frame=0;
                        obj.AnimCounter=(byte)obj.Animations.Animations[anim_counter].Frames[0].Time;
                        obj.AnimationPlayed=true;
                        return;
                    }
                }
                anim_counter++;
            }
            if(!exists)
            {
                Title="Error animation!";
                while(true);
            }
            
        }

        /// <summary>
        /// Advances obj's animation by one update. AnimCounter counts down the current frame's
        /// duration; at zero the next frame starts and its event runs, so a frame with Time 3 shows
        /// for three updates. At the end, a looping animation restarts at frame 0; otherwise the
        /// last frame stays and AnimationPlayed becomes false. The following call then clears
        /// NoInterruptAnim so behaviour code can choose animations again. Hidden objects never
        /// advance and get NoInterruptAnim cleared as well.
        /// </summary>
        private void PlayAnimation(GameObject obj)
        {
            if((!obj.AnimationPlayed)||obj.NoVisible)
            {
                obj.NoInterruptAnim=false;
            }
            else
            {
                obj.AnimCounter--;
                if(obj.AnimCounter!=0) return;
                obj.Frame++;
                if(obj.Frame==obj.Animations.Animations[obj.CurrentAnimation].Frames.Count)
                {
                    if(obj.Animations.Animations[obj.CurrentAnimation].Loop)
                    {
                        obj.Frame=0;
                    }
                    else
                    {
                        obj.Frame--;
                        obj.AnimationPlayed=false;
                        return;
                    }
                }
                obj.AnimCounter=(byte)obj.Animations.Animations[obj.CurrentAnimation].Frames[obj.Frame].Time;
                string event_name=obj.Animations.Animations[obj.CurrentAnimation].Frames[obj.Frame].Event;
                // The event fires after the new frame is set up, so DoEvent sees the object
                // already on that frame.
                if(event_name!="") DoEvent(obj, event_name);
            }
        }

        /// <summary>
        /// Next free digit slot, and whether a non-zero digit has been shown yet. This state is
        /// shared between UpdateStatusBar and its three ShowDigit calls.
        /// </summary>
        private int digit_razr = 0;
        private bool digit_show_zero = false;

        /// <summary>
        /// Linear search over the loaded sets; null if that name was never loaded.
        /// </summary>
        private ObjectAnimation FindObjectAnimation(string name)
        {
            foreach(ObjectAnimation temp_anim in ObjectAnimations)
                if(temp_anim.Name==name) return temp_anim;
            return null;
        }

        /// <summary>
        /// Draws each sprite of the current frame at the object's position minus the camera, plus 8
        /// pixels to match the tile grid's drawing offset. For a left-facing object each element is
        /// mirrored around obj.X. An element at XOffset -4 with width 20 covers -4..16 facing right
        /// and -16..4 facing left. Elements of size 1 by 1 are skipped.
        /// </summary>
        private void DrawGameObject(GameObject obj)
        {
            List<ObjectAnimation.CompositionElement> sprite_list = obj.Animations.Animations[obj.CurrentAnimation].Frames[obj.Frame].Composition;
            foreach(ObjectAnimation.CompositionElement item_image in sprite_list)
            {
                int x = obj.X + 8;
                int y = obj.Y + item_image.YOffset + 8;
                int new_xoffset=item_image.XOffset;
                if(obj.Direction) new_xoffset=-item_image.ElemSprite.Width - item_image.XOffset;
                x+=new_xoffset;
                x-=x_home;
                y-=y_home;
                int width=item_image.ElemSprite.Width;
                int height=item_image.ElemSprite.Height;
                if((width!=1)||(height!=1))
                {
                    if(!obj.Direction)
                        DrawSprite(item_image.ElemSprite.ImageNormal, x, y);
                    else
                        DrawSprite(item_image.ElemSprite.ImageMirror, x, y);
                }
            }
            // The status bar also paints the lost part of the life bar, from screen x
            // 34+current_hero_life and 58-current_hero_life pixels wide. These are screen
            // coordinates, not world ones. At full life the width is 0 and FillRect draws nothing.
            if(obj.Name==idStatusbar)
            {
                FillRect(34+current_hero_life, 15, max_hero_life-current_hero_life, 7);
            }
        }

        /// <summary>
        /// Two passes: priority 0 objects first, then priority 1 on top; other priorities are never
        /// drawn. Flashing objects are skipped while bit 2 of interrupt_counter is set, so they
        /// blink four updates on and four off.
        /// </summary>
        private void DrawGameObjects()
        {
            for(int k=0;k<2;k++)
            {
                foreach(GameObject test_obj in game_objects)
                {
                    if(test_obj.Name==0) 
                    {
                        continue;
                    }
                    else if((!test_obj.NoActivated)&&(!test_obj.NoVisible)
                        &&(test_obj.Priority==k)
                        &&((!test_obj.Flash)||(test_obj.Flash && ((interrupt_counter & 4)==0))))
                        DrawGameObject(test_obj);
                }
            }
        }

        /// <summary>
        /// Moves obj sideways unless a floor tile lies width_obj pixels ahead at 1, 16 or 27 pixels
        /// above its feet, and returns whether it moved. speed is in half pixels per update, and a
        /// positive value moves toward the facing direction. Odd speeds alternate: speed 3 moves 1
        /// pixel when game_cicle_counter is even and 2 when it is odd. A negative speed moves
        /// backward and probes behind. Only floor blocks; platforms, spikes and water do not.
        /// </summary>
        private bool MoveObject(GameObject obj, int speed, int width_obj)
        {
            // Puts the probe on the side of travel; GetProperty mirrors it again for left-facing
            // objects.
            if(speed<0) width_obj=-width_obj;
            if((GetProperty(obj,width_obj, -1)!=isFloor)&&(GetProperty(obj, width_obj, -16)!=isFloor)&&((GetProperty(obj, width_obj, -27)!=isFloor)))
            {
                int add=0;
                if( ((speed&1)!=0) && ((game_cicle_counter&1)!=0) ) add=1;
                int real_speed=speed/2;
                if(speed<0)
                {
                    real_speed-=add;
                }
                else
                {
                    real_speed+=add;
                }
                if(obj.Direction) real_speed = -real_speed;
                obj.X+=real_speed;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sets an upward YAccel in Gravity's quarter-pixel units. 20 starts the rise at 19/4, 4
        /// whole pixels per update, and gravity uses it up after 20 updates (longer in water). Dust
        /// appears only out of water.
        /// </summary>
        private void JumpObject(GameObject obj, int yaccel)
        {
            obj.YAccel=-yaccel;
            if(GetProperty(obj,0,-1)!=isWater)
            {
                CreateDust(obj, "JumpDust",0);
            }
        }

        /// <summary>
        /// Applies one update of vertical motion to obj. Returns true while obj is airborne and
        /// false on an update where it stands on ground. YAccel grows by 1 per update and Y moves
        /// YAccel/4 pixels, truncated, so a fall tops out at YAccel 24, which is 6 pixels per
        /// update. In water the cap is 6, 1 pixel per update. width_obj is the half width used for
        /// the side probes.
        /// </summary>
        private bool Gravity(GameObject obj, int width_obj)
        {
            int prop_left=0;
            int prop_right=0;
            int max_speed=24;
            // Water at the feet or 18 pixels up counts as being in water; the splash plays only on
            // entry.
            if((GetProperty(obj,0,-1)==isWater)||((GetProperty(obj,0,-18)==isWater))) 
            {
                max_speed=6;
                if(!obj.InWater)
                {
                    InitSFX(sfx.splash, false);
                    if(obj.Name==idHero)
                    {
                        SetVibration(30000,50000,5);
                    }
                }
                obj.InWater=true;
            }
            else
            {
                obj.InWater=false;
            }
            // In water, every fourth frame gets no acceleration.
            if(!((max_speed==6) && ((game_cicle_counter&3)==0)))
                obj.YAccel++;
            if(obj.YAccel>=max_speed) obj.YAccel=max_speed;
            int speed=obj.YAccel/4;
            obj.Y+=speed;
            // Moving up: a floor or spike tile 28 pixels up, on either side, cancels this step's
            // motion and ends the rise.
            if(obj.YAccel<0)
            {
                prop_left = GetProperty(obj, -width_obj,-28);
                prop_right = GetProperty(obj, width_obj,-28);
                // prop_left is the probe behind the hero; while the hero steers, only the front
                // probe can stop the rise.
                if((obj.Name==idHero) && (GetKey(Key_Right|Key_Left)))
                {
                    prop_left=isEmpty;
                }
                if(
                    ((prop_left==isFloor)||(prop_right==isFloor))
                    ||
                    ((prop_left==isSpike)||(prop_right==isSpike)))
                {
                    obj.Y-=speed;
                    obj.YAccel=0;
                }
            }
            else
            {
                prop_left=GetProperty(obj,-width_obj,0);
                prop_right=GetProperty(obj,width_obj,0);
                // Moving down or resting: obj lands only while its feet are in the upper half of a
                // tile (Y & 15 below 8), with floor, platform or shift under either side, or
                // spikes under both sides.
                if(((obj.Y & 15)<8) && 
                    ((prop_left==isFloor) ||(prop_right==isFloor) || (prop_left==isPlatform)||(prop_right==isPlatform)||((prop_left==isSpike)&&(prop_right==isSpike)) || (prop_left==isShift) || (prop_right==isShift)))
                {
                    // Snaps the feet to the tile top: Y 100 becomes 96.
                    obj.Y = obj.Y & 0xFFF0;
                    obj.YAccel=0;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds a short-lived effect at obj's feet from the 'Other' set. Dust removes it when its
        /// animation stops, so the named animation must not loop.
        /// </summary>
        private void CreateDust(GameObject obj, string name,byte priority)
        {
            GameObject dust_obj = CreateObject();
            dust_obj.Name = idDust;
            dust_obj.X = obj.X;
            dust_obj.Y = obj.Y;
            dust_obj.Direction = obj.Direction;
            dust_obj.Priority=priority;
            dust_obj.Animations=FindObjectAnimation("Other");
            InitAnimation(dust_obj, name, true);
        }

        /// <summary>
        /// Shows an ability banner at view position (128, 80); Banner keeps it there as the camera
        /// moves.
        /// </summary>
        private void CreateBanner(string name)
        {
            GameObject banner_obj = CreateObject();
            banner_obj.Name = idBanner;
            banner_obj.X = x_home+128;
            banner_obj.Y = y_home+80;
            banner_obj.Priority=1;
            banner_obj.Animations=FindObjectAnimation("Other");
            InitAnimation(banner_obj, name, true);
        }

        /// <summary>
        /// Spawns a bubble 28 pixels above obj's feet, with an x jitter from -4 to +3, one of two
        /// animations, and a rise of 1 or 2 pixels per update kept in YAccel.
        /// </summary>
        private void CreateBubble(GameObject obj)
        {
            GameObject bubble_obj = CreateObject();
            bubble_obj.Name = idBubble;
            bubble_obj.X = obj.X+(3-(rnd.Next()&7));
            bubble_obj.Y = obj.Y - 28;
            bubble_obj.Animations = FindObjectAnimation("Other");
            string bubble_anim="Bubble"+(rnd.Next()&1);
            bubble_obj.YAccel=1 + (rnd.Next()&1);
            InitAnimation(bubble_obj, bubble_anim, true);
        }

        /// <summary>
        /// Debris thrown from obj: XAccel of 1 to 4 half pixels per update, YAccel from -10 to -25,
        /// random facing, drawn on top, and removed after 100 updates by Fragment. It uses obj's
        /// animation set, which must contain anim.
        /// </summary>
        private void CreateFragment(GameObject obj, string anim)
        {
            GameObject frag_obj = CreateObject();
            frag_obj.Name = idFragment;
            frag_obj.Pause=100;
            frag_obj.X = obj.X;
            frag_obj.Y = obj.Y;
            frag_obj.XAccel = (rnd.Next()&3)+1;
            frag_obj.YAccel = -((rnd.Next()&15)+10);
            frag_obj.Direction = ((rnd.Next()&1)==0);
            frag_obj.Priority = 1;
            frag_obj.Animations=obj.Animations;
            InitAnimation(frag_obj,anim,true);
        }

        /// <summary>
        /// Overlap test against the hero's body, which spans the 28 pixels above hero_object.Y (the
        /// feet). It is true when that span meets the band 8 pixels above and below obj.Y and the
        /// two X values are under 16 apart.
        /// </summary>
        private bool CollideWithHero(GameObject obj)
        {
            if((hero_object.Y>=(obj.Y-8)) && (hero_object.Y-28<(obj.Y+8)) && (Math.Abs(hero_object.X-obj.X)<16))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Flies a picked-up item toward a point fixed on screen, 12 pixels right of the view's
        /// left edge and y_offset below its top. Returns true once within 5 pixels on both axes.
        /// The position is 8.8 fixed point, with the fractions kept in XAccel and YAccel. The
        /// longer axis moves 8 pixels per update and the other in proportion: dx -80 and dy -40
        /// give steps of -8 and -4 pixels.
        /// </summary>
        private bool FlyToPoint(GameObject obj, int y_offset)
        {
            int newx=x_home+12;
            int newy=y_home+y_offset;
            int xdist=newx-obj.X;
            int ydist=newy-obj.Y;
            int x_step=0;
            int y_step=0;
            if(Math.Abs(xdist)>=(Math.Abs(ydist)))
            {
                x_step = (Math.Sign(xdist))*256;
                if(xdist!=0) y_step=(ydist*256)/Math.Abs(xdist);
            }
            else
            {
                y_step = (Math.Sign(ydist))*256;
                if(ydist!=0) x_step=(xdist*256)/Math.Abs(ydist);
            }
            int full_x = (obj.X*256)+obj.XAccel+x_step*8;
            int full_y = (obj.Y*256)+obj.YAccel+y_step*8;
            obj.X=full_x/256;
            obj.Y=full_y/256;
            // C# % keeps the sign, so these fractions can be negative when moving left or up; the
            // next update adds them back in full.
            obj.XAccel=full_x%256;
            obj.YAccel=full_y%256;
            if((Math.Abs(obj.X-newx)<5) && (Math.Abs(obj.Y-newy)<5)) 
                return true;
            else
                return false;
        }

        /// <summary>
        /// Absolute pixel distances from the hero; both Y values are feet positions.
        /// </summary>
        private int GetXDist(GameObject obj)
        {
            return Math.Abs(hero_object.X-obj.X);
        }

        private int GetYDist(GameObject obj)
        {
            return Math.Abs(hero_object.Y-obj.Y);
        }

        private void ChangeDirection(GameObject obj)
        {
            obj.Direction = !obj.Direction;
        }

        /// <summary>
        /// True if obj1 faces obj2. Direction false faces increasing X and true faces decreasing X.
        /// At equal X it counts as facing only when Direction is true.
        /// </summary>
        private bool SeeToObject(GameObject obj1, GameObject obj2)
        {
            if(obj1.X<obj2.X)
            {
                if(!obj1.Direction)
                    return true;
            }
            else
            {
                if(obj1.Direction)
                    return true;
            }
            return false;
        }

        private bool SeeToHero(GameObject obj)
        {
            return SeeToObject(obj, hero_object);
        }

        /// <summary>
        /// At equal X the object ends up facing left.
        /// </summary>
        private void TurnToHero(GameObject obj)
        {
            if(obj.X<hero_object.X)
                obj.Direction = false;
            else
                obj.Direction = true;
        }

        /// <summary>
        /// Hurts the hero from obj and returns whether it hit. The hero must not be invulnerable
        /// (undead_counter 0), must be alive, within dist pixels horizontally and under 24 pixels
        /// vertically (16 while Down is held, so crouching dodges some attacks). Unless round is
        /// set, obj must also face the hero. A hit costs 11 of the 58 life points.
        /// </summary>
        private bool DamageHero(GameObject obj, int dist, bool round)
        {
            int dy=24;
            if(GetKey(Key_Down))
            {
                dy=16;
            }
            if(
                (undead_counter==0) && (hero_object.Life!=0) && (GetYDist(obj)<dy) && (GetXDist(obj)<dist) &&
                (round || (!round && SeeToHero(obj))) 
                ) //наносим урон и отбрасываем
            {
                string anim_name = "HeroDamage";
                sfx dmg_sfx = sfx.hero_damage_0;
                hero_object.Life -= 11;
                if(hero_object.Life<=0)
                {
                    hero_object.Life=0;
                    anim_name="HeroCriticalDamage";
                    dmg_sfx=sfx.hero_damage_1;
                }
                InitSFX(dmg_sfx,true);
                InitAnimation(hero_object, anim_name, true);
                // A non-zero XAccel sends Hero into its knockback branch; Pause 50 is the longest
                // the push can last before XAccel is cleared.
                hero_object.XAccel=1;
                hero_object.YAccel=-10;
                hero_object.Pause=50;
                // Invulnerability, counted down only in Hero's normal control branch, so it lasts
                // at least 30 updates after the knockback ends.
                undead_counter=30;
                SetVibration(10000,50000,10);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Saves progress, then rebuilds the location from its .loc file: map, tile properties,
        /// objects and tile images, then the status bar objects and the location music. The reads
        /// must follow the file layout exactly; ignored fields are still read to reach the later
        /// ones. Every previous object is dropped, and any arena closed with SetTile reopens
        /// because the map is read again.
        /// </summary>
        private void LoadLocation()
        {
            // Saving first means the file always holds the state at entry to this location,
            // including door targets already placed in current_location and current_slot.
            SaveState();
            boss_mode=false;
            BinaryReader loc_file = new BinaryReader(File.Open("..\\res\\locations\\"+current_location.ToString()+".loc", FileMode.Open));
            loc_file.ReadByte(); //pointer
            loc_file.ReadByte(); //pointer
            // Width and height are stored minus one, so a byte of 255 means 256 tiles.
            loc_width=loc_file.ReadByte()+1; //pointer
            loc_height=loc_file.ReadByte()+1; //pointer
            location = new int[loc_width, loc_height];
            for(int y=0;y<loc_height;y++)
            {
                for(int x=0;x<loc_width;x++)
                    location[x,y]=loc_file.ReadByte();
            }
            // For each tile number: 36 ignored bytes, then its property byte.
            for(int i=0;i<256;i++)
            {
                for(int j=0;j<36;j++)
                    loc_file.ReadByte(); //lighttable
                tiles_property[i]=loc_file.ReadByte();
            }
            for(int i=0;i<256;i++)
            {
                for(int j=0;j<37;j++)
                    loc_file.ReadByte(); //palettetable
            }
            for(int i=0;i<2;i++)
            {
                for(int j=0;j<16;j++)
                    loc_file.ReadInt32(); //time table index
            }
            loc_file.ReadInt32(); //tiles no restore
            loc_file.ReadInt32(); //tiles no transform
            int treasures_nr=0;
            game_objects.Clear();
            // The object count is one byte, so a location has at most 255 objects.
            int objects_count=loc_file.ReadByte();
            for(int i = 0;i<objects_count;i++)
            {
                GameObject new_obj = CreateObject();
                new_obj.Name = objects_names[loc_file.ReadString()];
                loc_file.ReadByte(); //drawx
                loc_file.ReadByte(); //drawy
                loc_file.ReadByte(); //drawrect
                loc_file.ReadByte(); //drawpriority
                // Object coordinates are in tiles. X goes to the tile's horizontal centre and Y to
                // its bottom edge, where objects keep their feet: tile (3, 5) gives X 56 and Y 96.
                new_obj.X=loc_file.ReadByte()*16 + 8;
                new_obj.XStart=new_obj.X;
                new_obj.Y=loc_file.ReadByte()*16 + 16;
                new_obj.YStart=new_obj.Y;
                new_obj.Direction=loc_file.ReadBoolean();
                new_obj.Pause=loc_file.ReadByte();
                new_obj.Value=loc_file.ReadByte();
                loc_file.ReadBoolean();
                loc_file.ReadBoolean();
                loc_file.ReadBoolean();
                loc_file.ReadBoolean();
                // Only the hero entry whose Value matches current_slot becomes the player; the
                // other hero entries get Name 0 and are removed on the first update. Life carries
                // over from the previous hero, or is full on the first load.
                if(new_obj.Name==idHero)
                {
                    new_obj.Animations=FindObjectAnimation("Hero");
                    InitAnimation(new_obj, "HeroIdle",true);
                    if(new_obj.Value==current_slot)
                    {
                        int temp_hero_life=max_hero_life;
                        if(hero_object!=null)
                        {
                            temp_hero_life=hero_object.Life;
                        }
                        hero_object=new_obj;
                        hero_object.Life=temp_hero_life;
                        // The camera starts with the hero 96 pixels from the left when facing
                        // right, or 160 when facing left, the same points that
                        // ScrollPlatformerView aims for, and 128 pixels from the top.
                        if(!hero_object.Direction)
                        {
                            x_home=(hero_object.X)-96;
                        }
                        else
                        {
                            x_home=(hero_object.X)-160;
                        }
                        y_home=(hero_object.Y)-128;
                        CorrectXYHome();
                        hero_object.Priority=1;
                    }
                    else
                    {
                        new_obj.Name=0;
                    }
                }
                else
                {
                    // All other objects start inactive; UpdatePlatformer brings them in through
                    // SpawnObject once the hero is within range.
                    new_obj.NoActivated=true;
                }
                // Treasures are numbered in file order, so that order must stay stable for the
                // saved collected_diamants bits to keep meaning the same treasures. A collected
                // one is dropped. An uncollected one gets the number as its Value, replacing the
                // file value, so Treasure can mark it later.
                if((new_obj.Name==idBlueDiamant)||(new_obj.Name==idGreenDiamant)||(new_obj.Name==idRedDiamant))
                {
                    if(collected_diamants[current_location,treasures_nr])
                    {
                        new_obj.Name=0;
                    }
                    else
                    {
                        new_obj.Value=treasures_nr;
                    }
                    treasures_nr++;
                }
                // Potions for abilities already owned, and bosses already beaten, are dropped.
                if((new_obj.Name==idBluePotion) && hero_water_proof)
                {
                    new_obj.Name=0;
                }
                if((new_obj.Name==idRedPotion) && double_jump)
                {
                    new_obj.Name=0;
                }
                if((new_obj.Name==idBigGuy) && ((beaten_bosses & 1)!=0)) new_obj.Name=0;
                if((new_obj.Name==idWhale) && ((beaten_bosses & 2)!=0)) new_obj.Name=0;
                if((new_obj.Name==idCaptain) && ((beaten_bosses & 4)!=0)) new_obj.Name=0;
            }
            loc_file.ReadByte(); // bit_params
            for(int i=0;i<256;i++)
            {
                // An 18 by 18 image for a 16 by 16 tile, leaving a transparent one-pixel margin.
                // Pixels equal to the single colour value tested below are also left transparent.
                Bitmap new_tile=new Bitmap(18,18);
                for(int py=0;py<16;py++)
                    for(int px=0;px<16;px++)
                        {
                            int brgcolor=loc_file.ReadInt32();
                            if(brgcolor!=unchecked((int)0xFFD8B490))
                                new_tile.SetPixel(px+1,py+1,RegColor(Color.FromArgb(brgcolor)));
                        }
                // The old texture is disposed before it is replaced, since this runs on every
                // location load.
                if(tileset[i]!=null) tileset[i].Dispose();
                tileset[i]=new Texture(new_tile);
            }
            loc_file.Close();

            //add status bar
            status_bar = CreateObject();
            // The status bar, its three digit objects and the last-treasure icon come after the
            // level objects. UpdateStatusBar repositions them every update, and UpdatePlatformer
            // never runs their animations.
            status_bar.Name = idStatusbar;
            status_bar.Animations=FindObjectAnimation("Other");
            InitAnimation(status_bar, "StatusBar",true);
            for(int i=0;i<3;i++)
            {
                left_treasure_digits[i]=CreateObject();
                left_treasure_digits[i].Name=idStatusbarDigits;
                left_treasure_digits[i].Animations=FindObjectAnimation("Other");
            }
            last_diamant=CreateObject();
            last_diamant.Name=idStatusbarDigits;
            last_diamant.Animations=FindObjectAnimation("Other");

            current_music="loc"+current_location.ToString();
            InitMusic(current_music);
        }

        /// <summary>
        /// Changes a map cell in memory only; the next LoadLocation restores it from the file.
        /// </summary>
        private void SetTile(int x, int y, int num)
        {
            location[x,y]=num;
        }

        /// <summary>
        /// Returns the collision kind of the tile at obj's position shifted by (xoffset, yoffset)
        /// pixels. xoffset is measured forward, so it is mirrored for left-facing objects. For obj
        /// at (100, 96) facing right, offset (11, -1) reads tile (6, 5).
        /// </summary>
        private int GetProperty(GameObject obj, int xoffset, int yoffset)
        {
            if(obj.Direction) xoffset=-xoffset;
            int x = (obj.X + xoffset)/16;
            int y = (obj.Y + yoffset)/16;
            // An x of 256 or more is read as column 0 of the next row.
            if(x>=256)
            {
                x=0;
                y++;
            }
            // Rows outside 0 to 63 are read from row 63.
            if((y>=64) || (y<0))
            {
                y=63;
            }
            return((tiles_property[location[x,y]]>>5)&7);
        }

        /// <summary>
        /// One-time setup, called from the constructor: registers the level object names, loads
        /// every animation set, background image, screen picture and sound, then shows the menu.
        /// Animation sets are later looked up by exactly these names, for example through
        /// SpawnObject's anims_project_name.
        /// </summary>
        private void StartGame()
        {
            SetBorder(255);
            ClearScreen();
            objects_names.Clear();
            objects_names.Add("Hero",idHero);
            objects_names.Add("Crabby",idCrabby);
            objects_names.Add("Toothy",idToothy);
            objects_names.Add("Pinkstar",idPinkstar);
            objects_names.Add("Cannon",idCannon);
            objects_names.Add("Seashell",idSeashell);
            objects_names.Add("Totem1",idTotem1);
            objects_names.Add("Totem2",idTotem2);
            objects_names.Add("Totem3",idTotem3);
            objects_names.Add("BigGuy",idBigGuy);
            objects_names.Add("Whale",idWhale);
            objects_names.Add("Captain",idCaptain);
            objects_names.Add("BlueDiamant",idBlueDiamant);
            objects_names.Add("GreenDiamant",idGreenDiamant);
            objects_names.Add("RedDiamant",idRedDiamant);
            objects_names.Add("Skull",idSkull);
            objects_names.Add("Bottle",idBottle);
            objects_names.Add("Door",idDoor);
            objects_names.Add("BluePotion",idBluePotion);
            objects_names.Add("RedPotion",idRedPotion);
            LoadAnimationsProject("BigGuy");
            LoadAnimationsProject("Cannon");
            LoadAnimationsProject("Captain");
            LoadAnimationsProject("Crabby");
            LoadAnimationsProject("Hero");
            LoadAnimationsProject("Other");
            LoadAnimationsProject("Pinkstar");
            LoadAnimationsProject("Seashell");
            LoadAnimationsProject("Toothy");
            LoadAnimationsProject("Totem1");
            LoadAnimationsProject("Totem2");
            LoadAnimationsProject("Totem3");
            LoadAnimationsProject("Whale");
            back_top=new Texture(new Bitmap("back_top.png"));
            back_bottom=new Texture(new Bitmap("back_bottom.png"));
            back_bottom2=new Texture(new Bitmap("back_bottom2.png"));
            wave_0=new Texture(new Bitmap("wave_0.png"));
            wave_1=new Texture(new Bitmap("wave_1.png"));
            wave_2=new Texture(new Bitmap("wave_2.png"));
            wave_3=new Texture(new Bitmap("wave_3.png"));

            Screens = InitScreensProject("Screens");
            LoadAllSFX();
            InitMenu();
        }

        /// <summary>
        /// Relative to the working directory, like every resource path in this class.
        /// </summary>
        const string saves_file_name="..\\bin\\saves.bin";

        /// <summary>
        /// Writes the progress file. First come 6 locations of 14 bytes of collected-treasure bits,
        /// where bit k of byte j is treasure j*8+k. Then follow the location, the slot, the
        /// water-proof and double-jump flags as 255 or 0, the remaining treasure count as a UInt16,
        /// the last treasure kind and beaten_bosses: 92 bytes in all. LoadGame reads the same
        /// order, so both must change together.
        /// </summary>
        private void SaveState()
        {
            bool saved=false;
            while(!saved)
            {
                try
                {
                    BinaryWriter wr = new BinaryWriter(File.Open(saves_file_name,FileMode.Create,FileAccess.Write));
                    for(int i=0;i<6;i++)
                    {
                        for(int j=0;j<14;j++)
                        {
                            byte temp_byte=0;
                            for(int k=0;k<8;k++)
                                if(collected_diamants[i,k+j*8])
                                    temp_byte+=(byte)(1<<k);
                            wr.Write(temp_byte);
                        }
                    }
                    wr.Write((byte)current_location);
                    wr.Write((byte)current_slot);
                    wr.Write((byte)(hero_water_proof?255:0));
                    wr.Write((byte)(double_jump?255:0));
                    wr.Write((UInt16)left_treasure_count);
                    wr.Write((byte)last_diamant_num);
                    wr.Write(beaten_bosses);
                    wr.Close();
                    saved=true;
                }
                catch
                {
                    break; //can't be written: play goes on without the save
                }
            }
        }

        /// <summary>
        /// Resets progress and loads location 0, slot 0. Because LoadLocation saves first, this
        /// overwrites any old save. current_hero_life 0 makes the life bar fill up from empty. Life
        /// is set after the load, because LoadLocation copies the previous hero's life.
        /// </summary>
        private void InitNewGame()
        {
            collected_diamants=new bool[6,112];
            beaten_bosses=0;
            current_location=0;
            current_slot=0;
            hero_water_proof=false;
            double_jump=false;
            left_treasure_count=max_diamants;
            last_diamant_num=0;
            LoadLocation();
            hero_object.Life=max_hero_life;
            current_hero_life=0;
            game_mode=platformer_mode;
            first_time_after_run=false;
        }

        /// <summary>
        /// Restores progress from the save file, or starts a new game when there is none. Each
        /// byte's bit k sets collected_diamants[i, k + j*8], mirroring SaveState.
        /// </summary>
        private void LoadGame()
        {
            if(!ExistsSaves())
            {
                InitNewGame();
            }
            else
            {
                collected_diamants=new bool[6,112];
                BinaryReader rd = new BinaryReader(File.Open(saves_file_name,FileMode.Open));
                for(int i=0;i<6;i++)
                {
                    for(int j=0;j<14;j++)
                    {
                        byte temp_byte=rd.ReadByte();
                        for(int k=0;k<8;k++)
                            if((1<<k)==(temp_byte & (1<<k)))
                                collected_diamants[i,k+j*8]=true;
                    }
                }
                current_location=rd.ReadByte();
                current_slot=rd.ReadByte();
                hero_water_proof=(rd.ReadByte()!=0);
                double_jump=(rd.ReadByte()!=0);
                left_treasure_count=rd.ReadUInt16();
                last_diamant_num=rd.ReadByte();
                beaten_bosses=rd.ReadByte();
                rd.Close();
                // LoadLocation writes the same state straight back to the file.
                LoadLocation();
                current_hero_life=0;
                game_mode=platformer_mode;
            }
            first_time_after_run=false;
        }

        private bool ExistsSaves()
        {
            return File.Exists(saves_file_name);
        }

        /// <summary>
        /// Each mode's update method also draws that mode's frame.
        /// </summary>
        private void UpdateGame()
        {
            switch(game_mode)
            {
                case menu_mode:
                case confirm_mode:
                    UpdateMenu();
                    break;
                case platformer_mode:
                    UpdatePlatformer();
                    break;
                case map_mode:
                    UpdateMap();
                    break;
                case final_mode:
                    UpdateFinal();
                    break;
                // Demo end: music off and the stop screen redrawn every update; no key leaves this
                // mode, only closing the window does.
                case stop_game_mode:
                    MuteMusic();
                    ClipWindow();
                    DrawScreen(Screens, 6, 0);
                    break;

            }
        }

        /// <summary>
        /// Draws the sea backdrop for the menu and ending: sky, sea, four waves, screen animation
        /// first_anim as a still, and first_anim+1 animated. The second one shows frame
        /// (interrupt_counter &gt;&gt; 2) &amp; 7, changing every 4 updates over 8 frames, so it
        /// needs at least 8 frames. It advances game_cicle_counter the same way the play view does.
        /// </summary>
        private void DrawWater(int first_anim)
        {
            game_cicle_counter=(game_cicle_counter+1)&255;
            if((interrupt_counter & 1)==0) back_xoffset=(back_xoffset+1)&255;
            DrawSprite(back_top, -back_xoffset,0);
            DrawSprite(back_top, -back_xoffset+256,0);
            DrawSprite(back_bottom2,0,80);
            DrawSprite(wave_0,ScrollWave(0),145);
            DrawSprite(wave_1,ScrollWave(1),148);
            DrawSprite(wave_2,ScrollWave(2),153);
            DrawSprite(wave_3,ScrollWave(3),158);
            DrawScreen(Screens,first_anim,0);
            DrawScreen(Screens,first_anim+1, (interrupt_counter>>2) & 7);
            if(demo_version)
            {
                DrawScreen(Screens, 5, 0);
            }
            ClipWindow();
        }

        /// <summary>
        /// Wave offset of 0 to 4 pixels, following 0,1,2,3,4,3,2,1 with one step every two updates.
        /// offset shifts the phase so the four strips move out of step; a sum ending in 6 gives 2.
        /// </summary>
        private int ScrollWave(int offset)
        {
            int temp_anim = ((interrupt_counter>>1) + offset) & 7;
            if(temp_anim==5) temp_anim=3;
            if(temp_anim==6) temp_anim=2;
            if(temp_anim==7) temp_anim=1;
            return(temp_anim);
        }

        /// <summary>
        /// The map is drawn from UpdateMap; UpdatePlatformer does not run while it is open.
        /// </summary>
        private void InitMap()
        {
            game_mode=map_mode;
        }

        /// <summary>
        /// Draws one point per tile of the location plus blinking markers for the hero and items.
        /// Columns 4 to 251 and rows 1 to 62 are drawn, shifted down 64 points. Floor and platforms
        /// use palette index 4 with background frame 0 for location 0 and odd locations, and index
        /// 0 with frame 1 for the rest. Water uses index 87, and platforms get a second point below
        /// when index 4 is used.
        /// </summary>
        private void UpdateMap()
        {
            // A newly pressed game key closes the map; the border goes back to colour 0 and the
            // play area is cleared.
            if(GetKey(0xFF) && !GetLastKey(0xFF))
            {
                game_mode=platformer_mode;
                SetBorder(0);
                ClearScreen();
                SavePalette();
                return;
            }
            SetBorder(0);
            int color;
            int temp_color;
            if((current_location==0) || ((current_location & 1)!=0))
            {
                temp_color=4;
                DrawScreen(Screens, 0,0);
            }
            else
            {
                temp_color=0;
                DrawScreen(Screens, 0,1);
            }
            for(int y=1;y<63;y++)
            {
                for(int x=4;x<252;x++)
                {
                    color=-1;
                    int prop=((tiles_property[location[x,y]]>>5)&7);
                    switch(prop)
                    {
                        case isFloor: case isPlatform:
                            color=temp_color;
                            break;
                        case isWater:
                            color=87;
                            break;
                    }
                    if(color!=-1)
                    {
                        SetPoint(x,y+64,color);
                        if((prop==isPlatform) && (temp_color==4))
                            SetPoint(x,y+65,color);
                    }
                }
            }
            
            color=511;
            if(((interrupt_counter&4)==0)) color=469;
            // The hero marker is two points tall, held inside the drawn columns, and switches
            // between two colours every 4 updates.
            int x_p=hero_object.X/16;
            int y_p=hero_object.Y/16;
            if(x_p<4)x_p=4;
            if(x_p>=251) x_p=251;
            SetPoint(x_p,y_p+62,color);
            SetPoint(x_p,y_p+63,color);
            foreach(GameObject temp_obj in game_objects)
            {
                int x=temp_obj.X/16;
                int y=temp_obj.Y/16;
                color=-1;
                switch(temp_obj.Name)
                {
                    case idBlueDiamant: color=271; break;
                    case idRedDiamant: color=224; break;
                    case idGreenDiamant: color=28; break;
                    case idDoor: case idBluePotion: case idRedPotion:
                        color=511;
                        break;
                }
                if(color!=-1)
                {
                    // Each item's blink phase is shifted by ((Name & 3) << 2) updates, so the
                    // kinds blink at different moments. In the off phase the colour depends on
                    // whether the tile above the item is water.
                    if(((interrupt_counter+((temp_obj.Name&3)<<2))&16)==0)
                    {
                        color=469;
                        if( ((tiles_property[location[x,y-1]]>>5)&7)==isWater) color=87;
                    }
                    SetPoint(x,y+63,color);
                }
            }
        }

        private void InitMenu()
        {
            game_mode=menu_mode;
            InitMusic("menu");
        }

        /// <summary>
        /// In the confirmation step, N goes back and Y starts a new game over the save. In the main
        /// menu, 1 starts a new game (asking first if a save exists), and 2 or any fresh pad press
        /// continues. 3 saves, but only when a game has run since launch, and quits. Continuing
        /// right after launch loads the save; later it resumes the current session with the right
        /// music.
        /// </summary>
        private void UpdateMenu()
        {
            if(game_mode==confirm_mode)
            {
                if(pressed_key==Key.N)
                {
                    game_mode=menu_mode;
                    InitSFX(sfx.jump, true);
                }
                else if(pressed_key==Key.Y)
                {
                    InitNewGame();
                }
                else
                {
                    DrawWater(1); //menu anim
                    DrawScreen(Screens,7,0);
                }
            }
            else
            {
                if(pressed_key==Key.Number1)
                {
                    if(ExistsSaves())
                    {
                        InitSFX(sfx.jump, true);
                        game_mode=confirm_mode;
                        return;
                    }
                    else
                    {
                        InitNewGame();
                    }
                }
                else if((pressed_key==Key.Number2) || ((GamepadStatus!=0) && (LastGamepadStatus==0)))
                {
                    if(first_time_after_run)
                    {
                        LoadGame();
                    }
                    else
                    {
                        if(!boss_mode) InitMusic(current_music);
                        else InitMusic("boss");
                        game_mode=platformer_mode;
                    }
                    return;
                }
                else if(pressed_key==Key.Number3)
                {
                    if(!first_time_after_run)
                    {
                        SaveState();
                    }
                    Close();
                    return;
                }
                DrawWater(1); //menu anim
            }
        }

        /// <summary>
        /// Puts an inactive object back at its start position and state when the hero comes near.
        /// Objects below idBlueDiamant turn toward the hero and set AlreadyCreated. Once killed or
        /// deactivated near the hero, they stay away until UpdatePlatformer clears that flag with
        /// the hero far off. Life, starting animation and animation set depend on the type.
        /// </summary>
        private void SpawnObject(GameObject obj)
        {
            if(obj.AlreadyCreated)
                return;
            obj.X=obj.XStart;
            obj.Y=obj.YStart;
            obj.Status=0;
            obj.Flash=false;
            obj.NoActivated=false;
            obj.NoInterruptAnim=false;
            if(GetProperty(obj,0,-1)==isWater)
            {
                obj.InWater=true;
            }
            else
            {
                obj.InWater=false;
            }
            string start_anim="";
            string anims_project_name="";
            if(obj.Name<idBlueDiamant)
            {
                TurnToHero(obj);
                obj.AlreadyCreated=true;
            }
            switch(obj.Name)
            {
                case idCrabby:
                    obj.Life=2;
                    start_anim="EnemyIdle";
                    anims_project_name="Crabby";
                    break;
                case idPinkstar:
                    obj.Life=2;
                    start_anim="EnemyIdle";
                    anims_project_name="Pinkstar";
                    break;
                case idToothy:
                    obj.Life=2;
                    start_anim="EnemyIdle";
                    anims_project_name="Toothy";
                    break;
                case idCannon:
                    obj.Life=3;
                    start_anim="CannonIdle";
                    anims_project_name="Cannon";
                    break;
                case idSeashell:
                    obj.Life=3;
                    start_anim="CannonIdle";
                    anims_project_name="Seashell";
                    break;
                case idTotem1:
                    obj.Life=3;
                    start_anim="CannonIdle";
                    anims_project_name="Totem1";
                    // Totem pieces start raised: Totem1 by 10 pixels and Totem2 by 5.
                    obj.Y-=10;
                    break;
                case idTotem2:
                    obj.Life=3;
                    start_anim="CannonIdle";
                    anims_project_name="Totem2";
                    obj.Y-=5;
                    break;
                case idTotem3:
                    obj.Life=3;
                    start_anim="CannonIdle";
                    anims_project_name="Totem3";
                    break;
                case idBlueDiamant:
                    start_anim="BlueDiamant";
                    anims_project_name="Other";
                    break;
                case idGreenDiamant:
                    start_anim="GreenDiamant";
                    anims_project_name="Other";
                    break;
                case idRedDiamant:
                    start_anim="RedDiamant";
                    anims_project_name="Other";
                    break;
                case idBottle:
                    start_anim="Bottle";
                    anims_project_name="Other";
                    break;
                case idSkull:
                    start_anim="Skull";
                    anims_project_name="Other";
                    break;
                case idDoor:
                    start_anim="Door";
                    anims_project_name="Other";
                    break;
                case idBluePotion:
                    start_anim="BluePotion";
                    anims_project_name="Other";
                    break;
                case idRedPotion:
                    start_anim="RedPotion";
                    anims_project_name="Other";
                    break;
                case idBigGuy:
                    obj.Life=8;
                    start_anim="BigGuyIdle";
                    anims_project_name="BigGuy";
                    break;
                case idWhale:
                    obj.Life=9;
                    start_anim="WhaleIdle";
                    anims_project_name="Whale";
                    break;
                case idCaptain:
                    obj.Life=10;
                    start_anim="CaptainIdle";
                    anims_project_name="Captain";
                    break;
            }
            if(start_anim!="")
            {
                obj.Animations = FindObjectAnimation(anims_project_name);
                InitAnimation(obj, start_anim, true);
            }
        }

        /// <summary>
        /// True if any key in mask is held on keyboard or pad this update; GetLastKey asks the same
        /// of the previous update.
        /// </summary>
        private bool GetKey(int mask)
        {
            return ((mask & (PressedKeysStatus|GamepadStatus))!=0);
        }

        private bool GetLastKey(int mask)
        {
            return ((mask & (LastPressedKeysStatus|LastGamepadStatus))!=0);
        }

        /// <summary>
        /// True while the hero counts as airborne for animations, landing dust, camera look-down
        /// and the death check in UpdatePlatformer.
        /// </summary>
        private bool hero_on_air;

        /// <summary>
        /// Set by the blue potion: no drowning damage; also saved, and stops the potion from
        /// reappearing.
        /// </summary>
        private bool hero_water_proof=false;

        /// <summary>
        /// hit_counter picks which of the two attack animations plays next; hit_timer is how many
        /// more updates the combo stays open.
        /// </summary>
        private int hit_counter = 0;
        private int hit_timer = 0;
        private bool attack = false;
        /// <summary>
        /// Set by the red potion: allows one extra jump in the air.
        /// </summary>
        private bool double_jump = false;

        /// <summary>
        /// True when the hero's head (28 pixels up) is in water. Cannon and Banner also read it.
        /// </summary>
        private bool in_water = false;

        /// <summary>
        /// Jumps since the last landing; it never goes above 2.
        /// </summary>
        private int jump_counter = 0;

        /// <summary>
        /// Life value the bar shows; UpdateStatusBar moves it one point per update toward
        /// hero_object.Life.
        /// </summary>
        private int current_hero_life = 0;

        /// <summary>
        /// Updates of invulnerability left after a hit.
        /// </summary>
        private int undead_counter = 0;

        /// <summary>
        /// Player behaviour for one update. In order: gravity, water damage, then one of three
        /// branches: knockback while XAccel is non-zero, spike damage, or normal control (running,
        /// doors, jumping, attacking, animation). Only the normal branch, and only when no attack
        /// starts, counts down invulnerability and forgets the door.
        /// </summary>
        private void Hero(GameObject obj)
        {
            bool crouch = false;
            string new_anim="HeroIdle";
            string dust_anim="";
            bool in_air=Gravity(obj, 11);
            obj.Flash=false;

            in_water=(GetProperty(obj, 0, -28)==isWater);
            // Without the water potion the hero loses 1 life per update while the head is under
            // water, about 1.2 seconds from full life, and flashes.
            if(in_water)
            {
                if((game_cicle_counter & 15)==0)
                    CreateBubble(obj);
                if(!hero_water_proof)
                {
                    if(obj.Life!=0)
                    {
                        obj.Life--;
                        obj.Flash=true;
                    }
                    else
                    {
                        hero_on_air=false;
                        InitAnimation(obj, "HeroDead", false);
                        return;
                    }
                }
            }
            // Knockback: Pause counts down only while the hero is alive, and the push ends when it
            // reaches 0. In the air the hero moves backward, relative to the facing, 2 pixels per
            // update. Landing ends the push, or shows the death animation at 0 life.
            if(obj.XAccel!=0)
            {
                if(obj.Pause!=0 && obj.Life!=0)
                {
                    obj.Pause--;
                    if(obj.Pause==0) 
                    {
                        obj.XAccel=0;
                    }
                }
                hero_on_air=in_air;
                if(hero_on_air)
                {
                    MoveObject(obj,-4, 14);
                }
                else
                {
                    if(obj.Life!=0)
                    {
                        obj.XAccel=0;
                    }
                    else
                    {
                        InitAnimation(obj, "HeroDead", false);
                    }
                }
            }
            else if((GetProperty(obj, 0, 1)==isSpike) && (obj.Life!=0))
            {
                // Standing on spikes costs 20 life and throws the hero up. At 0 life XAccel is set
                // so that the knockback branch plays the death on landing.
                new_anim="HeroDamage";
                sfx dmg_sfx = sfx.hero_damage_0;
                obj.Life -= 20;
                if(obj.Life<=0)
                {
                    obj.Life=0;
                    new_anim="HeroCriticalDamage";
                    dmg_sfx=sfx.hero_damage_1;
                    obj.XAccel=-4;
                }
                InitSFX(dmg_sfx,true);
                InitAnimation(obj, new_anim, true);
                obj.NoInterruptAnim=true;
                obj.YAccel=-20;
            }
            else
            {
                // Landing dust only when the hero came down without steering, out of water, with
                // solid ground 8 pixels behind and 8 pixels ahead.
                if((!in_air) && (hero_on_air) && (!GetKey(Key_Right|Key_Left)) && (GetProperty(obj, 0, -1)!=isWater)) //если кончилась анимация прыжка и сброшена скорость падения
                {
                    int prop_back = GetProperty(obj, -8, 1); 
                    int prop_front = GetProperty(obj, 8, 1); 
                    if((prop_back!=isEmpty) && (prop_back!=isWater) && (prop_front!=isEmpty) && (prop_front!=isWater)) 
                        dust_anim="FallDust";
                }
                hero_on_air=in_air;
                // Small downward speeds before any jump (YAccel 0 to 5) still count as grounded,
                // so stepping down a tile does not switch to the fall animation.
                if((jump_counter==0)&&(obj.YAccel>=0)&&(obj.YAccel<24/4)) hero_on_air=false;

                if(GetKey(Key_Fire) && !GetLastKey(Key_Fire))
                {
                    attack=true;
                }
                if(hero_on_air) //если в воздухе
                {
                    if(obj.YAccel >= 0) new_anim="HeroFall";
                    else new_anim="HeroJump";
                }
                else
                {
                    jump_counter=0;
                    if((GetKey(Key_Down))&&(!attack))
                    {
                        crouch=true; 
                        new_anim="HeroCrouch";
                    }
                }
                // Near a door, holding Jump blocks steering, because the keyboard's Up key also
                // sets Jump.
                if((GetKey(Key_Right|Key_Left))&& (near_door==null || !GetKey(Key_Jump)))
                {
                    obj.Direction=false;
                    if(GetKey(Key_Left)) 
                    {
                        obj.Direction=true;
                    }
                    if(!obj.NoInterruptAnim || hero_on_air)
                    {
                        if(!crouch && MoveObject(obj,4, 14) && !hero_on_air) new_anim="HeroRun";
                    }
                }
                // Up at a door walks the hero to within one pixel of the door's X, then enters.
                // The hero's Name becomes idDust, so from then on UpdatePlatformer runs Dust on it
                // instead of Hero, and the door's animation events finish the move through
                // DoEvent.
                if(GetKey(Key_Up))
                {
                    if(near_door!=null)
                    {
                        if(obj.X<(near_door.X-1))
                        {
                            obj.Direction=false;
                            MoveObject(obj,4, 14);
                            new_anim="HeroRun"; 
                        }
                        else if(obj.X>(near_door.X+1))
                        {
                            obj.Direction=true;
                            MoveObject(obj,4, 14);
                            new_anim="HeroRun"; 
                        }
                        else
                        {
                            new_anim="HeroEnter";
                            obj.Name=idDust;
                            InitAnimation(near_door, "DoorOpen", true);
                            InitSFX(sfx.door, true);
                        }
                    }
                }
                // A new Jump press jumps from the ground, or once more in the air with the double
                // jump. Jumping in mid-air after leaving a ledge uses both jumps at once, moving
                // jump_counter from 0 to 2. No jump is made near a door while Up is held.
                if(GetKey(Key_Jump) && (near_door==null || !GetKey(Key_Up)))
                {
                    if(!(GetLastKey(Key_Jump)) &&
                        (!hero_on_air || jump_counter<2 && double_jump))
                    {
                        jump_counter++;
                        if(jump_counter==1 && hero_on_air) jump_counter++;
                        JumpObject(obj, 20);
                        InitSFX(sfx.jump, false);
                    }
                }
                // Combo: an attack within 20 updates of the previous one uses the other animation
                // and sword sound (HeroAttack0/1 and sword_0/sword_1, which are consecutive sfx
                // values); otherwise it starts again at 0.
                if((hit_timer)==0) hit_counter=0;else hit_timer--;
                if(attack)
                {
                    attack=false;
                    obj.NoInterruptAnim=true;
                    InitAnimation(obj,"HeroAttack"+hit_counter, true);
                    InitSFX(sfx.sword_0+hit_counter, false);
                    hit_counter^=1;
                    hit_timer=20;
                }
                else
                {
                    // Behaviour chooses an animation only when none is locked by NoInterruptAnim.
                    if(!obj.NoInterruptAnim)
                    {
                        InitAnimation(obj, new_anim, false);
                    }
                    if(dust_anim!="")
                    {
                        CreateDust(obj, dust_anim,0);
                    }
                    
                    // Door must set near_door again on every update, and Door may run before or
                    // after Hero in the list.
                    near_door=null;
                    if(undead_counter!=0)
                    {
                        undead_counter--;
                    }
                }
            }
        }

        /// <summary>
        /// Rises while the point 4 pixels above it is in water, stepping one pixel sideways every 8
        /// frames in alternating directions. It is removed when it leaves the water or when its
        /// animation ends.
        /// </summary>
        private void Bubble(GameObject obj)
        {
            if(GetProperty(obj,0,-4)!=isWater)
            {
                obj.Name=0;
            }
            else
            {
                if((game_cicle_counter&7)==0)
                {
                    if((game_cicle_counter&8)==0)
                        obj.X+=1;
                    else
                        obj.X-=1;
                }
                obj.Y-=obj.YAccel;
                Dust(obj);
            }
        }

        /// <summary>
        /// Stays at the same spot on screen. It is removed as soon as the hero's head is in water,
        /// or once jump_counter reaches 2 while the hero is not water-proof.
        /// </summary>
        private void Banner(GameObject obj)
        {
            obj.X = x_home+128;
            obj.Y = y_home+80;
            if(in_water || (!hero_water_proof && jump_counter==2))
            {
                obj.Name=0;
            }
        }

        /// <summary>
        /// Effects live until their animation stops; a looping animation here would never be
        /// removed.
        /// </summary>
        private void Dust(GameObject obj)
        {
            if(!obj.AnimationPlayed)
            {
                obj.Name=0;
            }
        }

        /// <summary>
        /// While airborne it keeps sliding at its XAccel and turns back at walls; once it lands it
        /// flashes. It is removed when its 100-update Pause runs out.
        /// </summary>
        private void Fragment(GameObject obj)
        {
            if(Gravity(obj, 4))
            {
                if(!MoveObject(obj,obj.XAccel, 14))
                {
                    ChangeDirection(obj);
                }
            }
            else
            {
                obj.Flash=true;
            }
            obj.Pause--;
            if(obj.Pause==0)
            {
                obj.Name=0;
            }

        }

        /// <summary>
        /// Moves 3 pixels per update (speed 6 half pixels) and hurts the hero within 8 pixels
        /// whichever way it faces. On a hit or a wall it is removed with two fragments, plus an
        /// explosion for cannon shots (Status non-zero). Value counts its lifetime down to removal.
        /// </summary>
        private void Bullet(GameObject obj)
        {
            bool hit = DamageHero(obj, 8, true);
            if(hit || !MoveObject(obj, 6, 4))
            {
                if(obj.Status!=0)
                {
                    CreateDust(obj,"BallExplosion",1);
                    InitSFX(sfx.cannon_ball, true);
                }
                obj.Name=0;
                CreateFragment(obj, "CannonBulletFragment1");
                CreateFragment(obj, "CannonBulletFragment2");
            }
            obj.Value--;
            if(obj.Value==0)
            {
                obj.Name=0;
            }
        }

        /// <summary>
        /// Two stages kept in Status: waiting for the hero's touch, then flying to the status bar
        /// through FlyToPoint. Only on arrival is the treasure recorded in collected_diamants,
        /// using the file-order number in Value, and left_treasure_count lowered.
        /// </summary>
        private void Treasure(GameObject obj)
        {
            if(obj.Status==0)
            {
                if(CollideWithHero(obj))
                {
                    obj.Status++;
                    CreateDust(obj, "TreasureDust",0);
                    InitSFX(sfx.diamond, true);
                    SetVibration(30000,50000,5);
                }
            }
            else
            {
                if(FlyToPoint(obj, 32))
                {
                    switch(obj.Name)
                    {
                        case idBlueDiamant: last_diamant_num=0; break;
                        case idGreenDiamant: last_diamant_num=1; break;
                        case idRedDiamant: last_diamant_num=2; break;
                    }
                    collected_diamants[current_location,obj.Value]=true;
                    obj.Name=0;
                    left_treasure_count--;
                }
            }
        }

        /// <summary>
        /// The same two-stage pickup as Treasure; on arrival it restores 29 life, capped at 58.
        /// </summary>
        private void Bottle(GameObject obj)
        {
            if(obj.Status==0)
            {
                if(CollideWithHero(obj))
                {
                    obj.Status++;
                    CreateDust(obj, "TreasureDust",0);
                    InitSFX(sfx.life, true);
                    SetVibration(30000,50000,5);
                }
            }
            else
            {
                if(FlyToPoint(obj, 16))
                {
                    obj.Name=0;
                    hero_object.Life+=29;
                    if(hero_object.Life>=max_hero_life)
                    {
                        hero_object.Life=max_hero_life;
                    }
                }
            }
        }

        /// <summary>
        /// Touching it heals fully and makes its Value the current slot, so later reloads and saves
        /// start at the hero entry with that Value. Then it is removed.
        /// </summary>
        private void Skull(GameObject obj)
        {
            if(CollideWithHero(obj))
            {
                CreateDust(obj, "SkullDust",1);
                hero_object.Life=max_hero_life;
                current_slot=obj.Value;
                obj.Name=0;
                InitSFX(sfx.scull, true);
                SetVibration(30000,50000,5);
            }
        }

        private GameObject near_door=null;

        /// <summary>
        /// Offers the door to Hero only while the hero stands still vertically, with feet at
        /// exactly the door's Y and within 24 pixels horizontally.
        /// </summary>
        private void Door(GameObject obj)
        {
            if((hero_object.YAccel==0) && (hero_object.Y==obj.Y) && (Math.Abs(hero_object.X-obj.X)<24))
            {
                near_door=obj;
            }
        }

        /// <summary>
        /// Grants its ability with a banner, then disappears; the saved flag keeps LoadLocation
        /// from placing it again.
        /// </summary>
        private void Potion(GameObject obj)
        {
            if(CollideWithHero(obj))
            {
                if(obj.Name==idBluePotion) 
                {
                    hero_water_proof=true;
                    CreateBanner("WProof");
                }
                else
                {
                    double_jump=true;
                    CreateBanner("DJump");
                }
                CreateDust(obj, "PotionDust",0);
                obj.Name=0;
                InitSFX(sfx.new_ability, true);
                SetVibration(30000,50000,5);
            }
        }

        /// <summary>
        /// Walking enemy (Crabby, Toothy or Pinkstar). Status 0 waits until the hero is within 48
        /// pixels vertically and 112 horizontally, then turns, hops and starts chasing in Status 1.
        /// While alive it hurts the hero within 24 pixels from either side. While thrown or locked
        /// in an animation it only drifts with XAccel in the air.
        /// </summary>
        private void Enemy(GameObject obj)
        {
            bool in_air=Gravity(obj, 11);
            if(obj.Life!=0)
            {
                DamageHero(obj, 24, true);
            }
            if(obj.NoInterruptAnim || in_air)
            {
                if(in_air)
                {
                    if(obj.XAccel!=0)
                    {
                        MoveObject(obj,obj.XAccel, 14);
                    }
                }
            }
            else
            {
                // Landing on spikes kills it.
                if(GetProperty(obj, 0, 1)==isSpike) obj.Life=0;
                if((obj.Life==0) && (!in_air))
                {
                    InitAnimation(obj, "EnemyDead", true);
                    obj.NoInterruptAnim=true;
                    obj.Flash=true;
                }
                else
                {
                    obj.XAccel=0;
                    string new_anim="EnemyIdle";
                    bool no_interrupt = false;
                    if(obj.Status==0)
                    {
                        new_anim="EnemyIdle";
                        if((GetYDist(obj)<16*3) && (GetXDist(obj)<16*7))
                        {
                            TurnToHero(obj);
                            obj.Status++;
                            JumpObject(obj,10);
                            new_anim="EnemyJump";
                        }
                    }
                    else if(obj.Status==1)
                    {
                        new_anim="EnemyRun";
                        // Dodge: when the hero has just jumped toward it (rising faster than 15),
                        // from at most 16 pixels above, within 64 pixels, and both face each
                        // other, it jumps as well.
                        int voffset = obj.Y-hero_object.Y;
                        if( SeeToHero(obj) && (hero_object.Direction!=obj.Direction) 
                            && SeeToHero(obj) 
                            && (hero_object.YAccel<(-15)) && (voffset>=0) && (voffset<16) && (GetXDist(obj)<64))
                        {
                            if((GetKey(Key_Right) && !hero_object.Direction) || (GetKey(Key_Left) && hero_object.Direction))
                            {
                                JumpObject(obj,20);
                                new_anim="EnemyJump";
                            }
                        }
                        // Chase speed is 3 half pixels (1.5 pixels per update), or 4 for Toothy.
                        int speed=3;
                        if(obj.Name==idToothy) speed=4;
                        bool move = MoveObject(obj, speed, 14);
                        // At a wall, or before a gap, water or spikes 20 pixels ahead: on its
                        // starting level it turns. Below its starting level it jumps up if the
                        // space 36 pixels up ahead is clear, and turns otherwise. Above its
                        // starting level it turns only at walls and walks off ledges.
                        if(!move || (GetProperty(obj,20, 1)==isEmpty) || (GetProperty(obj,20, 1)==isWater) || (GetProperty(obj,20, 1)==isSpike))
                        {
                            if(!in_air)
                            {
                                if(obj.Y==obj.YStart)
                                {
                                    ChangeDirection(obj);
                                }
                                else if(obj.YStart<obj.Y)
                                {
                                    if((GetProperty(obj,20,-36)==isEmpty)||(GetProperty(obj,20,-36)==isWater))
                                    {
                                        JumpObject(obj,20);
                                        obj.XAccel=4;
                                        obj.NoInterruptAnim=false;
                                    }
                                    else
                                    {
                                        ChangeDirection(obj);
                                    }
                                }     
                                else if(!move)
                                {
                                    ChangeDirection(obj);
                                }     
                            }
                        }
                        // Attacks when close (32 pixels, or 56 for Pinkstar), within 16 pixels
                        // vertically, on the ground, with the hero alive. Pinkstar plays a wind-up
                        // whose event_starattack moves it to Status 2.
                        int minx = 16*2;
                        if(obj.Name==idPinkstar) minx = 56;
                        if((GetXDist(obj)<minx) && (GetYDist(obj)<(16*1)) && (hero_object.Life!=0) && (obj.YAccel==0))
                        {
                            if((obj.Name!=idPinkstar))
                                new_anim="EnemyAttack";
                            else
                                new_anim="EnemyPrepareAttack";
                            obj.NoInterruptAnim=true;
                            no_interrupt = true;
                        }
                    }
                    else if(obj.Status==2)
                    {
                        // Status 2: rolls at 2.5 pixels per update until it hits a wall, then
                        // turns and goes back to chasing.
                        new_anim="EnemyAttack";
                        if(!MoveObject(obj, 5, 14))
                        {
                            ChangeDirection(obj);
                            obj.Status=1;
                        }
                    }
                    InitAnimation(obj, new_anim, no_interrupt);
                }
            }
        }

        /// <summary>
        /// Stationary shooters; seashells act only while the hero is in water, and touching any of
        /// them hurts within 24 pixels. The fire animation starts when the low bits of
        /// game_cicle_counter equal Pause. Cannons compare 7 bits and fire every 128 frames; totems
        /// compare 8 bits and fire every 256. A cannon with Pause 40 fires at counts 40 and 168,
        /// and one with Pause above 127 never fires. The shot comes from the animation's
        /// event_fire.
        /// </summary>
        private void Cannon(GameObject obj)
        {
            if((obj.Name==idSeashell) && (!in_water)) return; // if seashell then return else continue

            int mask = (1<<7)-1; //cannon
            if((obj.Name==idTotem1) || (obj.Name==idTotem2) || (obj.Name==idTotem3))
                mask = (1<<8)-1; //totems
            if(obj.Life!=0)
            {
                DamageHero(obj, 8*3, true);
            }
            if(obj.NoInterruptAnim)
                return;
            string new_anim="CannonIdle";
            if((game_cicle_counter & mask)==obj.Pause) //если таймер обнулён
            {
                new_anim="CannonFire";
                obj.NoInterruptAnim=true;
            }
            InitAnimation(obj, new_anim, false);
        }

        /// <summary>
        /// Boss tracked through Status and Life. It waits until the hero is within 112 pixels. Then
        /// boss_mode is set, the cells at x 109 and 126 in rows 60 and 61 become tile 254 to close
        /// the arena, and the boss music starts after a half-second halt of the whole game.
        /// </summary>
        private void Whale(GameObject obj)
        {
            if(obj.Status==0)
            {
                if(GetXDist(obj)<112)
                {
                    boss_mode=true;
                    SetTile(109,60,254);
                    SetTile(109,61,254);
                    SetTile(126,60,254);
                    SetTile(126,61,254);
                    obj.Status++;
                    MuteMusic();
                    System.Threading.Thread.Sleep(500);
                    InitMusic("boss");
                }
            }
            else
            {
                if(obj.Life!=0)
                {
                    DamageHero(obj, 8*3, true);
                    string new_anim="WhaleIdle";
                    bool no_interrupt = false;

                    // Swims back and forth at 1.5 pixels per update, turning at walls 32 pixels
                    // ahead. It lunges when the hero is in front within 80 pixels and 24
                    // vertically.
                    if(!MoveObject(obj, 3, 16*2)) ChangeDirection(obj);
                    if(SeeToHero(obj))
                    {
                        if((GetYDist(obj)<24) && (GetXDist(obj)<(16*5)))
                        {
                            MoveObject(obj, 2, 16*2);
                            new_anim="WhaleAttack"; 
                            no_interrupt = true;
                        }
                    }
                    if(!obj.NoInterruptAnim)
                    {
                        InitAnimation(obj, new_anim, no_interrupt);
                        if(no_interrupt)
                        {
                            obj.NoInterruptAnim=true;
                            InitSFX(sfx.whale, true);
                        }
                    }
                    // Here YAccel is a vertical direction, not a speed. It is 1 (down) until floor
                    // is under the whale and -1 (up) until floor is 44 pixels above its feet, and
                    // the whale moves 1 pixel every other frame.
                    if(obj.YAccel==0) 
                    {
                        obj.YAccel=1;
                    }
                    else if((obj.YAccel==1) && (GetProperty(obj, 0, 1)==isFloor))
                    {
                        obj.YAccel=-1; //sub y velocity
                    }
                    else if((obj.YAccel==-1) && (GetProperty(obj, 0, -(16*2+12))==isFloor))
                    {
                        obj.YAccel=1; //sub y velocity
                    }
                    if((game_cicle_counter & 1)==0)
                    {
                        obj.Y = obj.Y + obj.YAccel;
                    }
                }
                else
                {
                    // Dead: it sinks under gravity and, once on the ground, flashes for 100
                    // updates.
                    if( !Gravity(obj, 10) )
                    {
                        if(obj.Pause==0)
                        {
                            obj.Pause=100;
                            obj.Flash=true;
                        }
                    }
                }
                // When Pause runs out the boss is gone for good: the arena reopens, bit 2 is
                // recorded, the hero is healed and progress is saved.
                if(obj.Pause!=0)
                {
                    obj.Pause--;
                    if(obj.Pause==0)
                    {
                        obj.Name=0;
                        boss_mode=false;
                        SetTile(109,60,1);
                        SetTile(109,61,1);
                        SetTile(126,60,1);
                        SetTile(126,61,1);
                        beaten_bosses|=2;
                        hero_object.Life=max_hero_life;
                        SaveState();
                        MuteMusic();
                        System.Threading.Thread.Sleep(500);
                        InitMusic(current_music);
                    }
                }
            }
        }

        /// <summary>
        /// Wakes like the Whale, with its arena cells at x 60 and 77 in rows 26 and 27. It runs at
        /// 2 pixels per update, turns at walls, and jumps whenever Value counts down to 0, then
        /// waits 100 updates.
        /// </summary>
        private void BigGuy(GameObject obj)
        {
            if(obj.Status==0)
            {
                if(GetXDist(obj)<112)
                {
                    boss_mode=true;
                    SetTile(60,26,254);
                    SetTile(60,27,254);
                    SetTile(77,26,254);
                    SetTile(77,27,254);
                    SwapBuffers();
                    obj.Status++;
                    MuteMusic();
                    System.Threading.Thread.Sleep(500);
                    InitMusic("boss");
                }
            }
            else
            {
                bool in_air=Gravity(obj, 10);

                if(in_air && obj.XAccel!=0)
                {
                    MoveObject(obj,obj.XAccel, 16*2);
                }
                else
                {
                    if(obj.Life!=0)
                    {
                        DamageHero(obj, 16*2, true);
                        if(obj.NoInterruptAnim)
                            return;
                        string new_anim="BigGuyRun";
                        bool no_interrupt=false;
                        if(in_air) //если в воздухе
                        {
                            if(!obj.NoInterruptAnim)
                            {
                                new_anim="BigGuyJump";
                            }
                        }
                        else
                        {
                            // After a knockback from the hero's hit (XAccel -4) and its damage
                            // animation, it leaps forward with XAccel 6 as an attack; landing from
                            // that leap clears XAccel.
                            if(obj.XAccel==-4)
                            {
                                new_anim="BigGuyAttack";
                                no_interrupt=true;
                                obj.NoInterruptAnim=true;
                                obj.XAccel=6;
                                JumpObject(obj, 20);
                            }
                            else if(obj.XAccel==6)
                            {
                                obj.XAccel=0;
                            }
                        }
                        if(!MoveObject(obj, 4, 16*2)) ChangeDirection(obj);
                        if(obj.Value==0)
                        {
                            obj.Value=100;
                            if(!in_air) JumpObject(obj, 25);
                        }
                        else
                        {
                            obj.Value--;
                        }
                        InitAnimation(obj, new_anim, no_interrupt);
                    }
                    else
                    {
                        if( !in_air )
                        {
                            if(obj.Pause==0)
                            {
                                obj.Pause=100;
                                obj.Flash=true;
                                InitAnimation(obj, "BigGuyDead", false);
                            }
                        }
                    }
                    if(obj.Pause!=0)
                    {
                        obj.Pause--;
                        if(obj.Pause==0)
                        {
                            // In the demo, its defeat deletes the save and ends the game.
                            // Otherwise the arena cells get their own tiles back and bit 1 is
                            // recorded.
                            if(!demo_version)
                            {
                                boss_mode=false;
                                SetTile(60,26,196);
                                SetTile(60,27,212);
                                SetTile(77,26,197);
                                SetTile(77,27,213);
                                beaten_bosses|=1;
                                obj.Name=0;
                                hero_object.Life=max_hero_life;
                                SaveState();
                                MuteMusic();
                                System.Threading.Thread.Sleep(500);
                                InitMusic(current_music);
                            }
                            else
                            {
                                boss_mode=false;
                                File.Delete(saves_file_name);
                                game_mode=stop_game_mode;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like BigGuy, with the arena at x 41 and 58 in rows 25 and 26, a lower attack leap
        /// and no timed jumps.
        /// </summary>
        private void Captain(GameObject obj)
        {
            if(obj.Status==0)
            {
                if(GetXDist(obj)<112)
                {
                    boss_mode=true;
                    SetTile(41,25,254);
                    SetTile(41,26,254);
                    SetTile(58,25,254);
                    SetTile(58,26,254);
                    obj.Status++;
                    MuteMusic();
                    System.Threading.Thread.Sleep(500);
                    InitMusic("boss");
                }
            }
            else
            {
                bool in_air=Gravity(obj, 10);

                if(in_air && obj.XAccel!=0)
                {
                    MoveObject(obj,obj.XAccel, 16*2);
                }
                else
                {
                    if(obj.Life!=0)
                    {
                        DamageHero(obj, 16*2, true);
                        if(obj.NoInterruptAnim)
                            return;
                        string new_anim="CaptainRun";
                        bool no_interrupt=false;
                        if(in_air) //если в воздухе
                        {
                            if(!obj.NoInterruptAnim)
                            {
                                new_anim="CaptainJump";
                            }
                        }
                        else
                        {
                            if(obj.XAccel==-4)
                            {
                                new_anim="CaptainAttack";
                                no_interrupt=true;
                                obj.NoInterruptAnim=true;
                                obj.XAccel=6;
                                JumpObject(obj, 12);
                            }
                            else if(obj.XAccel==6)
                            {
                                obj.XAccel=0;
                            }
                        }
                        // At a wall it jumps (23) unless a floor tile 34 pixels up ahead blocks
                        // the way, in which case it turns.
                        if(!MoveObject(obj, 4, 16*2)) 
                        {
                            if(GetProperty(obj, 16*2, -34)==isFloor)
                            {
                                ChangeDirection(obj);
                            }
                            else if(!in_air) 
                            {
                                JumpObject(obj, 23);
                            }
                        }
                        InitAnimation(obj, new_anim, no_interrupt);
                    }
                    else
                    {
                        if( !in_air )
                        {
                            if(obj.Pause==0)
                            {
                                obj.Pause=100;
                                obj.Flash=true;
                                InitAnimation(obj, "CaptainDead", false);
                            }
                        }
                    }
                    if(obj.Pause!=0)
                    {
                        obj.Pause--;
                        if(obj.Pause==0)
                        {
                            boss_mode=false;
                            obj.Name=0;
                            SetTile(41,25,213);
                            SetTile(41,26,197);
                            SetTile(58,25,212);
                            SetTile(58,26,196);
                            beaten_bosses|=4;
                            hero_object.Life=max_hero_life;
                            SaveState();
                            MuteMusic();
                            System.Threading.Thread.Sleep(500);
                            InitMusic(current_music);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Typing these keys in order, each within 30 updates of the previous one, refills the
        /// hero's life during play.
        /// </summary>
        private Key[] refill_life = new Key[] { Key.L, Key.V, Key.D, Key.L, Key.O, Key.H };
        private int cheat_pos=0;
        private int cheat_timer=0;

        /// <summary>
        /// One play tick. After the life refill sequence, in priority order: pause to the menu,
        /// open the map, reload after death, start the ending, or run every object and then the
        /// status bar, drawing and camera.
        /// </summary>
        private void UpdatePlatformer()
        {

            if(cheat_timer!=0)
            { 
                cheat_timer--;
                if(cheat_timer==0) cheat_pos=0;
            }
            // pressed_key stays set while a key is held. A held key advances the sequence only
            // once, because the next expected key is a different one.
            if(pressed_key==refill_life[cheat_pos])
            {
                cheat_timer=30;
                cheat_pos++;
                if(cheat_pos==refill_life.Length)
                {
                    cheat_pos=0;
                    hero_object.Life=max_hero_life;
                }
            }

            if(GetKey(Key_Pause) && !GetLastKey(Key_Pause))
            {
                InitMenu();
            }
            else if(GetKey(Key_Map) && !GetLastKey(Key_Map))
            {
                InitMap();
            }
            else if(hero_object.Life==0 && !hero_object.AnimationPlayed && !hero_on_air) //load state
            {
                // Death: once the hero's last animation has stopped on the ground, life is
                // refilled and the location reloaded at the current slot; treasures and abilities
                // already gained are kept.
                hero_object.Life=max_hero_life;
                LoadLocation();
            }
            else if(left_treasure_count==0)
            {
                InitFinal();
            }
            else
            {
                for(int obj_counter=0;obj_counter<game_objects.Count;obj_counter++)
                {
                    GameObject test_obj=game_objects[obj_counter];
                    if((test_obj.Name!=idStatusbar) && 
                        (test_obj.Name!=idStatusbarDigits))
                    {
                        bool in_game=true; //если нет, то подходит для переноса в разобранные
                        // An object is out of play when both its current position and its start
                        // point are at least 384 pixels horizontally or 192 vertically from the
                        // hero. It is then deactivated and may respawn later. Being near either
                        // position keeps it in play.
                        if((GetXDist(test_obj)>=384 || GetYDist(test_obj)>=192)
                            && ((Math.Abs(hero_object.X-test_obj.XStart)>=384) || (Math.Abs(hero_object.Y-test_obj.YStart)>=192))
                            )
                        {
                            in_game=false;
                            test_obj.AlreadyCreated=false;
                        }
                        // Active objects animate first, so any frame event fired by PlayAnimation
                        // runs before the behaviour method handles this update.
                        if(!test_obj.NoActivated)
                        {
                            if(!in_game)
                            {
                                test_obj.NoActivated=true;
                            }
                            else
                            {
                                PlayAnimation(test_obj);
                                switch(test_obj.Name)
                                {
                                    case idHero:
                                        Hero(test_obj);
                                        break;
                                    case idCrabby: case idToothy: case idPinkstar:
                                        Enemy(test_obj);
                                        break;
                                    case idCannon: case idSeashell: case idTotem1: case idTotem2: case idTotem3:
                                        Cannon(test_obj);
                                        break;
                                    case idBlueDiamant: case idGreenDiamant: case idRedDiamant:
                                        Treasure(test_obj);
                                        break;
                                    case idBottle:
                                        Bottle(test_obj);
                                        break;
                                    case idSkull:
                                        Skull(test_obj);
                                        break;
                                    case idDoor:
                                        Door(test_obj);
                                        break;
                                    case idBluePotion: case idRedPotion:
                                        Potion(test_obj);
                                        break;
                                    case idBubble:
                                        Bubble(test_obj);
                                        break;
                                    case idDust:
                                        Dust(test_obj);
                                        break;
                                    case idFragment:
                                        Fragment(test_obj);
                                        break;
                                    case idBullet:
                                        Bullet(test_obj);
                                        break;
                                    case idBanner:
                                        Banner(test_obj);
                                        break;
                                    case idWhale:
                                        Whale(test_obj);
                                        break;
                                    case idBigGuy:
                                        BigGuy(test_obj);
                                        break;
                                    case idCaptain:
                                        Captain(test_obj);
                                        break;
                                    case idWoodSpike:
                                        break;
                                    case idBall:
                                        break;
                                    case idPearl:
                                        break;
                                    case idStatusbar:
                                        break;
                                    case idStatusbarDigits:
                                        break;
                                }
                            }
                        }
                        else if(in_game)
                        {
                            SpawnObject(test_obj);
                        }
                        // Removal happens in place, and the index steps back so the next object is
                        // not skipped. Objects created during this pass are appended and handled
                        // in the same pass.
                        if(test_obj.Name==0) //прореживание объектов
                        {
                            game_objects.RemoveAt(obj_counter);
                            obj_counter--;
                        }
                    }
                }
                UpdateStatusBar();
                UpdatePlatformerView();
                ScrollPlatformerView();
            }
        }

        /// <summary>
        /// Advances the tile animation timers, then draws sky, sea, waves, the visible 16 by 12
        /// tiles and the objects, and masks the edges.
        /// </summary>
        private void UpdatePlatformerView()
        {
            game_cicle_counter=(game_cicle_counter+1)&255;
            if((interrupt_counter & 1)==0) back_xoffset=(back_xoffset+1)&255;

            if((game_cicle_counter&1)==0)
            {
                // Random tile timers stop at 8; every other frame there is a 1 in 32 chance that
                // all stopped ones restart together.
                if((rnd.Next()&31)==0)
                {
                    for(int i=0;i<4;i++)
                    {
                        if(RndTimerTiles[i]==8)
                        {
                            RndTimerTiles[i]=0;
                        }
                    }
                }
                // Timer i steps every 2*(i+1) frames through 0 to 7: timer 0 every 2 frames, timer
                // 3 every 8.
                for(int i=0; i<4; i++)
                {
                    TimerCounters[i]++;
                    if(TimerCounters[i]==(i+1))
                    {
                        TimerCounters[i]=0;
                        TimerTiles[i]++;
                        if(TimerTiles[i]==8)
                        {
                            TimerTiles[i]=0;
                        }
                    }
                }
                for(int i=0; i<4; i++)
                {
                    RndTimerCounters[i]++;
                    if(RndTimerCounters[i]==(i+1))
                    {
                        RndTimerCounters[i]=0;
                        if(RndTimerTiles[i]!=8)
                        {
                            RndTimerTiles[i]++;
                        }
                    }
                }
            }
            DrawSprite(back_top, -back_xoffset,0);
            DrawSprite(back_top, -back_xoffset+256,0);
            DrawSprite(back_bottom,0,80);
            DrawSprite(wave_0,ScrollWave(0),169);
            DrawSprite(wave_1,ScrollWave(1),172);
            DrawSprite(wave_2,ScrollWave(2),177);
            DrawSprite(wave_3,ScrollWave(3),182);
            int x_offset=x_home/16;
            int y_offset=y_home/16;
            int temp_xoffset=x_home & 15;
            int temp_yoffset=y_home & 15;
            for(int y=0;y<12;y++)
            {
                for(int x=0;x<16;x++)
                {
                    int num = location[x_offset+x,y_offset+y];
                    byte prop = tiles_property[num];
                    // Property bits 0-1 pick a timer and bits 2-3 the frame count (4 gives 2
                    // frames, 8 gives 4, 12 gives 8); the frames are the following tile numbers.
                    // With bit 4 clear, or bits 4-7 all set, the tile loops: property 9 shows tile
                    // + (TimerTiles[1] & 3). Otherwise the tile plays once after each random
                    // restart and then shows its base tile.
                    if((((prop & 16)==0) || ((prop & 240)==240)) && ((prop&12)!=0))
                    {
                        int frame_mask = 7;
                        if((prop & 12)==4) frame_mask = 1;
                        if((prop & 12)==8) frame_mask = 3;
                        num+=(TimerTiles[prop & 3] & frame_mask);
                    }
                    if(((prop & 16)!=0) && ((prop & 240)!=240) && ((prop&12)!=0))
                    {
                        int border = 8;
                        if((prop & 12)==4) border = 2;
                        if((prop & 12)==8) border = 4;
                        if((RndTimerTiles[prop & 3] < border))
                            num+=RndTimerTiles[prop & 3];
                    }
                    // Tiles are drawn 8 pixels in, matching the +8 in DrawGameObject;
                    // CorrectXYHome keeps the 16 by 12 window inside the map.
                    DrawSprite(tileset[num],(x*16)-temp_xoffset+8,(y*16)-temp_yoffset+8);
                }
            }
            DrawGameObjects();
            ClipWindow();
        }

        /// <summary>
        /// Moves the camera toward keeping the hero 96 pixels from the left when facing right, or
        /// 160 when facing left, which leaves more room ahead. Vertically it aims for 128 pixels
        /// from the top, or 80 while crouching on the ground, so the view looks down. Each axis
        /// moves 4, 2 or 1 pixels depending on the distance: 3 pixels off gives a step of 2.
        /// </summary>
        private void ScrollPlatformerView()
        {
            int center_coord=96;
            if(hero_object.Direction) center_coord=160;
            int xl=(x_home + center_coord) - hero_object.X;
            if(xl>=4) x_home-=4;
            else if(xl>=2) x_home-=2;
            else if(xl>=1) x_home--;
            int xr=hero_object.X - (x_home + center_coord);
            if(xr>=4) x_home+=4;
            else if(xr>=2) x_home+=2;
            else if(xr>=1) x_home++;

            center_coord=128;
            if(!hero_on_air && (GetKey(Key_Down)) && (hero_object.Name==idHero) && (hero_object.Life!=0))
            {
                center_coord=80;
            }
            int yt=(y_home + center_coord) - hero_object.Y;
            if(yt>=4) y_home-=4;
            else if(yt>=2) y_home-=2;
            else if(yt>=1) y_home--;
            int yb=hero_object.Y - (y_home + center_coord);
            if(yb>=4) y_home+=4;
            else if(yb>=2) y_home+=2;
            else if(yb>=1) y_home++;

            CorrectXYHome();
        }

        /// <summary>
        /// Tile animation state for UpdatePlatformerView: four looping timers with their frame
        /// counters, and four one-shot random timers where 8 means stopped.
        /// </summary>
        private int[] TimerCounters = new int[4];
        private int[] TimerTiles = new int[4];
        private int[] RndTimerCounters = new int[4];
        private int[] RndTimerTiles = new int[4];

        /// <summary>
        /// Digit objects for the treasure count, filled from slot 0 by ShowDigit.
        /// </summary>
        private GameObject[] left_treasure_digits = new GameObject[3];

        /// <summary>
        /// Moves the life bar one point per update toward the hero's life, keeps the bar, icon and
        /// digits at the view's top-left, and rebuilds the treasure count from the hundreds down.
        /// </summary>
        private void UpdateStatusBar()
        {
            if(current_hero_life < hero_object.Life) current_hero_life+=1;else if(current_hero_life>hero_object.Life) current_hero_life-=1;

            status_bar.X=x_home+4;
            last_diamant.X=status_bar.X;
            status_bar.Y=y_home+4;
            last_diamant.Y=status_bar.Y;
            InitAnimation(last_diamant, "LastDiamant"+last_diamant_num,false);


            digit_show_zero=false;
            for(int i=0;i<3;i++)
                left_treasure_digits[i].NoVisible=true;
            int temp_left_treasure_count=left_treasure_count;

            digit_razr=0;
            temp_left_treasure_count=ShowDigit(temp_left_treasure_count, 100);
            temp_left_treasure_count=ShowDigit(temp_left_treasure_count, 10);
            temp_left_treasure_count=ShowDigit(temp_left_treasure_count, 1);
        }

        /// <summary>
        /// Finds num's digit at divider by repeated subtraction and returns the remainder. Leading
        /// zeros are not shown, and digits pack left at 11-pixel spacing from slot 0: 45 puts 4 in
        /// slot 0 and 5 in slot 1. A count of 0 shows no digit.
        /// </summary>
        private int ShowDigit(int num, int divider)
        {
            int counter=0;
            while(true)
            {
                num=num-divider;
                if(num<0)
                {
                    num=num+divider;
                    break;
                }
                counter++;
            }
            if((counter!=0) || (digit_show_zero))
            {
                left_treasure_digits[digit_razr].X=x_home+4+digit_razr*11;
                left_treasure_digits[digit_razr].Y=y_home+4;
                left_treasure_digits[digit_razr].NoVisible=false;
                InitAnimation(left_treasure_digits[digit_razr],"D"+counter, true);
                digit_razr++;
                digit_show_zero=true;
            }
            return(num);
        }

        /// <summary>
        /// Clamps the camera to x 16..3840 and y 16..824. With a 16 by 12 tile view that keeps
        /// drawing within columns 1 to 255 and rows 1 to 62 of the 256 by 64 map (3840/16 + 15 =
        /// 255, 824/16 + 11 = 62).
        /// </summary>
        private void CorrectXYHome()
        {
            if(x_home>=(16*16*15)) 
            {
                x_home=16*16*15;
            }
            if(x_home<16) 
            {
                x_home=16;
            }
            if(y_home<16)  
            {
                y_home=16;
            }
            if(y_home>=824)   
            {
                y_home=824;
            }
        }

        public Random rnd = new Random();

        /// <summary>
        /// Default keys, by index: right, left, down, up with jump, map, fire, pause. OnKeyDown and
        /// OnKeyUp rely on this order.
        /// </summary>
        private Key[] KeysMap = new Key[] 
        {
            Key.P,
            Key.O,
            Key.A,
            Key.Q,
            Key.M,
            Key.Space,
            Key.E
        };

        /// <summary>
        /// 512 colours built by InitPalette; palette_points holds a matching one-pixel texture for
        /// each.
        /// </summary>
        private Color[] palette = new Color[512];
        private int[] palette_statistics = new int[512];

        /// <summary>
        /// Runs the loop at UpdateRate updates per second and disposes the window when it closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            using (Game game = new Game())
            {
                game.Run(UpdateRate);
            }
        }

        /// <summary>
        /// Draws texture at its own size with (x, y) as the top-left, in coordinates of the 288 by
        /// 224 logical screen (16 is added for the border) centred in the projection.
        /// </summary>
        private void DrawSprite(Texture texture, float x, float y)
        {
            x+=16+(ProjectionWidth-winWidth)/2;
            y+=16+(ProjectionHeight-winHeight)/2;
            texture.Bind();
            GL.Color4(Color4.White);
            GL.Begin(PrimitiveType.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(x, y);
            GL.TexCoord2(1, 0);
            GL.Vertex2(x + texture.Width + 0.5f, y);
            GL.TexCoord2(1, 1);
            GL.Vertex2(x + texture.Width + 0.5f, y + texture.Height + 0.5f);
            GL.TexCoord2(0, 1);
            GL.Vertex2(x, y + texture.Height + 0.5f);
            GL.End();
        }

        private Texture[] palette_points = new Texture[512];

        /// <summary>
        /// Draws one logical pixel in palette colour color_index, offset one pixel further in like
        /// FillRect.
        /// </summary>
        private void SetPoint(float x, float y, int color_index)
        {
            x+=16+(ProjectionWidth-winWidth)/2+1;
            y+=16+(ProjectionHeight-winHeight)/2+1;
            palette_statistics[color_index]++;
            palette_points[color_index].Bind();
            GL.Color4(Color4.White);
            GL.Begin(PrimitiveType.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(x, y);
            GL.TexCoord2(1, 0);
            GL.Vertex2(x + 1, y);
            GL.TexCoord2(1, 1);
            GL.Vertex2(x + 1, y + 1);
            GL.TexCoord2(0, 1);
            GL.Vertex2(x, y + 1);
            GL.End();
        }

        /// <summary>
        /// Paints colour 0 over everything outside the visible play area, which runs from left+10
        /// to left+248 and from top+10 to top+184. This hides tiles and sprites that have scrolled
        /// partly off view.
        /// </summary>
        private void ClipWindow()
        {
            float left=16+(ProjectionWidth-winWidth)/2;
            float top=16+(ProjectionHeight-winHeight)/2;
            ClearRect(0,0,ProjectionWidth, 10+top);
            ClearRect(0,184+top,ProjectionWidth, ProjectionHeight-top-184);
            ClearRect(0,0,10+left, ProjectionHeight);
            ClearRect(248+left,0,ProjectionWidth-left-248,ProjectionHeight);
        }

        /// <summary>
        /// Fills a rectangle with palette colour 0 in raw projection coordinates, without the
        /// centring offset the other drawing methods add.
        /// </summary>
        private void ClearRect(float x, float y, float width, float height)
        {
            palette_points[0].Bind();
            GL.Color4(Color4.White);
            GL.Begin(PrimitiveType.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(x, y);
            GL.TexCoord2(1, 0);
            GL.Vertex2(x + width, y);
            GL.TexCoord2(1, 1);
            GL.Vertex2(x + width, y + height);
            GL.TexCoord2(0, 1);
            GL.Vertex2(x, y + height);
            GL.End();
        }

        /// <summary>
        /// Fills with palette colour 511 in screen coordinates; a width or height of 0 draws
        /// nothing.
        /// </summary>
        private void FillRect(float x, float y, float width, float height)
        {
            if(width==0 || height==0) return;
            x+=16+(ProjectionWidth-winWidth)/2+1;
            y+=16+(ProjectionHeight-winHeight)/2+1;
            palette_points[511].Bind();
            GL.Color4(Color4.White);
            GL.Begin(PrimitiveType.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(x, y);
            GL.TexCoord2(1, 0);
            GL.Vertex2(x + width + 0.5f, y);
            GL.TexCoord2(1, 1);
            GL.Vertex2(x + width + 0.5f, y + height+1);
            GL.TexCoord2(0, 1);
            GL.Vertex2(x, y + height+1);
            GL.End();
        }

        /// <summary>
        /// Sets the clear colour from the palette and clears the whole back buffer with it.
        /// </summary>
        private void SetBorder(int color_index)
        {
            BorderColor=palette[color_index];
            GL.ClearColor(BorderColor);
            GL.Clear(ClearBufferMask.ColorBufferBit);
        }

        /// <summary>
        /// Clears the 256 by 192 play area to colour 0.
        /// </summary>
        private void ClearScreen()
        {
            float left=16+(ProjectionWidth-winWidth)/2;
            float top=16+(ProjectionHeight-winHeight)/2;
            ClearRect(left,top,256,192);
        }

        /// <summary>
        /// Builds 512 colours with 8 levels per channel, 0 to 252 in steps of 36. Index bits: red
        /// in 5-7, green in 2-4, blue's upper two bits in 0-1 and its lowest bit in bit 8. Red 7,
        /// green 7, blue 7 gives 224+28+3+256 = 511.
        /// </summary>
        private void InitPalette()
        {
            for(int i=0;i<8;i++)
                for(int j=0;j<8;j++)
                    for(int k=0;k<8;k++)
                        palette[(i*32+j*4+(k/2))+(k&1)*256]=System.Drawing.Color.FromArgb(255,i*36,j*36,k*36);
        }

        private int vibration_time = 0;

        /// <summary>
        /// Runs both motors for time updates, after which OnUpdateFrame stops them. Without a
        /// connected pad nothing happens and vibration_time stays as it was.
        /// </summary>
        private void SetVibration(UInt16 a, UInt16 b, int time)
        {
            if (x_input_controller.IsConnected)
            {
                vibration_time=time;
                var vibration = new Vibration();
                vibration.LeftMotorSpeed = a; // use any value between 0-65535 here
                vibration.RightMotorSpeed = b; // use any value between 0-65535 here
                x_input_controller.SetVibration(vibration);
            }
        }

        private Color RegColor(Color c)
        {
            return c;
        }

        private void SavePalette()
        {
        }

        /// <summary>
        /// Reads ../res/screens/&lt;name&gt;.smproj: 8 by 8 tiles of ARGB pixels, sprites assembled
        /// from tile indices into images with a one-pixel margin, and animations whose frames place
        /// sprites by index at positions in 8-pixel units. Ignored fields are still read to keep
        /// the file position in step.
        /// </summary>
        private ScreensProject InitScreensProject(string name)
        {
            ScreensProject spr = new ScreensProject();
            string proj_path="../res/screens/"+name+".smproj";
            BinaryReader proj_reader=new BinaryReader(File.Open(proj_path,FileMode.Open));
            proj_reader.ReadInt64(); //float version
            int tiles_num = proj_reader.ReadInt32();
            Bitmap[] bitmap_tiles=new Bitmap[tiles_num];
            for(int i=0;i<tiles_num;i++)
            {
                bitmap_tiles[i]=new Bitmap(8,8);
                for(int y=0;y<8;y++)
                {
                    for(int x=0;x<8;x++)
                        bitmap_tiles[i].SetPixel(x,y,RegColor(Color.FromArgb(proj_reader.ReadInt32())));
                }
            }
            int sprites_num = proj_reader.ReadInt32();
            spr.Sprites.Clear();
            for(int i=0;i<sprites_num;i++)
            {
                ScreenSpriteImage sprite_img = new ScreenSpriteImage();
                proj_reader.ReadString(); //name
                int width = proj_reader.ReadInt32();
                int height = proj_reader.ReadInt32();
                proj_reader.ReadInt32(); //loops
                Bitmap temp_bmp=new Bitmap(width*8+2,height*8+2);
                // Tiles are pasted at their cell positions. Sprites come before animations in the
                // file, because frames refer to them by index.
                Graphics temp_image_drawer=Graphics.FromImage(temp_bmp);
                for(int y=0;y<height;y++)
                {
                    for(int x=0;x<width;x++)
                        temp_image_drawer.DrawImage(bitmap_tiles[proj_reader.ReadInt32()],1+x*8,1+y*8);
                }
                temp_image_drawer.Dispose();
                sprite_img.Image = new Texture(temp_bmp);
                spr.Sprites.Add(sprite_img);
            }
            int animations_num = proj_reader.ReadInt32();
            for(int i=0;i<animations_num;i++)
            {
                ScreenAnimation animation = new ScreenAnimation();
                animation.Frames=new List<ScreenFrame>();
                animation.StartTime = proj_reader.ReadInt32(); //start
                animation.Length = proj_reader.ReadInt32(); //length
                animation.Looped = proj_reader.ReadBoolean(); //cycled
                animation.ClearScreen = proj_reader.ReadBoolean(); //clear
                proj_reader.ReadInt32(); //tail
                int frames_num = proj_reader.ReadInt32();
                for(int j=0;j<frames_num;j++)
                {
                    ScreenFrame frame = new ScreenFrame();
                    frame.Length = proj_reader.ReadInt32();
                    proj_reader.ReadInt32(); //display
                    int sprites_count = proj_reader.ReadInt32();
                    frame.Sprites=new List<ScreenSprite>();
                    for(int k=0;k<sprites_count;k++)
                    {
                        ScreenSprite screen_sprite = new ScreenSprite();
                        screen_sprite.Sprite=spr.Sprites[proj_reader.ReadInt32()];
                        screen_sprite.X=proj_reader.ReadInt32();
                        screen_sprite.Y=proj_reader.ReadInt32();
                        proj_reader.ReadInt32();//tail
                        frame.Sprites.Add(screen_sprite);
                    }
                    animation.Frames.Add(frame);
                }
                spr.Animations.Add(animation);
            }
            proj_reader.Close();
            return spr;
        }

        /// <summary>
        /// Draws one frame of a screen animation, with sprite positions in 8-pixel cells; an
        /// animation or frame index that does not exist makes the list access throw.
        /// </summary>
        private void DrawScreen(ScreensProject proj, int anim, int frame)
        {
            foreach(ScreenSprite temp_sprite in proj.Animations[anim].Frames[frame].Sprites)
                DrawSprite(temp_sprite.Sprite.Image, temp_sprite.X*8, temp_sprite.Y*8);
        }

        /// <summary>
        /// Sound ids. The numeric value indexes sfx_bank and the name forms the file name
        /// sfx_&lt;name&gt;.wav, so renaming or reordering changes which file plays. sword_1 must
        /// follow sword_0, because Hero adds hit_counter to it.
        /// </summary>
        private enum sfx
        {
            cannon=0,
            cannon_ball,
            diamond,
            door,
            enemy_damage_1,
            enemy_damage_2,
            enemy_damage_3,
            enemy_damage_4,
            enemy_damage_5,
            enemy_damage_6,
            hero_damage_0,
            hero_damage_1,
            jump,
            life,
            new_ability,
            scull,
            seashell,
            splash,
            sword_0,
            sword_1,
            totem,
            whale,
        }

        /// <summary>
        /// Screen pictures: sprite images plus animations whose frames place those sprites.
        /// </summary>
        private class ScreensProject
        {
            public List<ScreenSpriteImage> Sprites = new List<ScreenSpriteImage>();
            public List<ScreenAnimation> Animations = new List<ScreenAnimation>();
        }

        public class ScreenAnimation
        {
            public int StartTime;
            public int Length;
            public bool Looped;
            public bool ClearScreen;
            public List<ScreenFrame> Frames = new List<ScreenFrame>();
            public bool Played;
            private int CurrentPos;
            private int TimerCntr;
        }

        public class ScreenFrame
        {
            public int Length;
            public List<ScreenSprite> Sprites = new List<ScreenSprite>();
        }

        public class ScreenSprite
        {
            public ScreenSpriteImage Sprite;
            public int X;
            public int Y;
        }

        public class ScreenSpriteImage
        {
            public Texture Image;
        }

        /// <summary>
        /// Each sound's whole file held in memory; InitSFX rewinds the stream before every play.
        /// </summary>
        private System.IO.Stream[] sfx_bank;

        /// <summary>
        /// Only one music player and one effect player exist at a time; starting a new one disposes
        /// the old one.
        /// </summary>
        NAudio.Wave.WaveOut game_music;
        NAudio.Wave.WaveOut game_sfx;
        LoopStream game_music_stream;
        NAudio.Vorbis.VorbisWaveReader game_music_reader;

        /// <summary>
        /// Loads one file per sfx value, named from the enum name; a missing file throws during
        /// StartGame.
        /// </summary>
        private void LoadAllSFX()
        {
            int sfx_names_count=Enum.GetValues(typeof( sfx)).Length;
            sfx_bank=new System.IO.Stream[sfx_names_count];
            for(int i=0;i<sfx_names_count;i++)
                sfx_bank[i]=new System.IO.MemoryStream(File.ReadAllBytes("..\\res\\sfx\\sfx_"+((sfx)(i))+".wav"));
        }

        /// <summary>
        /// Stops any current music, then plays ..\res\music\&lt;name&gt;.ogg through LoopStream.
        /// </summary>
        private void InitMusic(string music_name)
        {
            if(game_music!=null)
            {
                game_music.Dispose();
                game_music_reader.Dispose();
            }
            game_music_reader=new NAudio.Vorbis.VorbisWaveReader("..\\res\\music\\"+music_name+".ogg");
  
            game_music_stream = new LoopStream(game_music_reader);
            
            game_music = new NAudio.Wave.WaveOut();
            game_music.Init(game_music_stream);
            game_music.Play();
        }

        private void MuteMusic()
        {
            if(game_music!=null)
            {
                game_music.Dispose();
            }
        }

        /// <summary>
        /// Plays one effect and cuts off any earlier one. After a high-priority sound
        /// sfx_play_counter is 25. For the rest of that update nothing else may start; for the next
        /// 24 updates, counted down in OnUpdateFrame, only high-priority sounds may. new_ability
        /// sets 75, which blocks all sounds for 51 updates and low-priority ones for 75.
        /// </summary>
        private void InitSFX(sfx num, bool high_priority)
        {
            if( (sfx_play_counter>=25) ||
                ((sfx_play_counter!=0) && !high_priority))
                return;
            if(game_sfx!=null)
            {
                game_sfx.Dispose();
            }
            sfx_bank[(int)num].Position=0;
            NAudio.Wave.WaveFileReader sfx_reader=new NAudio.Wave.WaveFileReader(sfx_bank[(int)num]);
            game_sfx = new NAudio.Wave.WaveOut();
            game_sfx.Init(sfx_reader);
            game_sfx.Play();
            if(high_priority)
            {
                sfx_play_counter=25;
            }
            if(num==sfx.new_ability)
                sfx_play_counter=75;
        }

        private int sfx_play_counter=0;

        /// <summary>
        /// One animation set: named sprites with normal and mirrored textures, and named animations
        /// built from them. Many objects can share one set.
        /// </summary>
        private class ObjectAnimation
        {
            public string Name;
            public List<Sprite> Sprites=new List<Sprite>();
            public List<Animation> Animations=new List<Animation>();

            public class Sprite
            {
                public string Name;
                public int Width;
                public int Height;
                public Texture ImageNormal;
                public Texture ImageMirror;
            }

            public class CompositionElement
            {
                public Sprite ElemSprite;
                public int XOffset;
                public int YOffset;
            }

            /// <summary>
            /// Time is the frame's duration in updates. Event is the DoEvent action run when
            /// PlayAnimation enters the frame, and is empty for none.
            /// </summary>
            public class Frame
            {
                public List<CompositionElement> Composition;
                public int Time;
                public int DX1;
                public int DY1;
                public int DX2;
                public int DY2;
                public int HX1;
                public int HY1;
                public int HX2;
                public int HY2;
                public string Event;
            }

            public class Animation
            {
                public string Name;
                public List<Frame> Frames;
                public bool Loop;
            }
        }

        /// <summary>
        /// A level or run-time object. X and Y are world pixels of the feet centre, and Direction
        /// true means facing left. Several fields are reused differently per type.
        /// </summary>
        private class GameObject
        {
            /// <summary>
            /// Type id from the constants above; 0 makes UpdatePlatformer remove the object.
            /// </summary>
            public int Name;
            /// <summary>
            /// Inactive objects are neither updated nor drawn; UpdatePlatformer respawns them when
            /// in range.
            /// </summary>
            public bool NoActivated;
            public int X;
            public int Y;
            /// <summary>
            /// Position from the level file, restored by SpawnObject.
            /// </summary>
            public int XStart;
            public int YStart;
            /// <summary>
            /// Per-type stage: enemy AI state, pickup touched, boss awake, or non-zero for
            /// exploding shots.
            /// </summary>
            public int Status;
            public bool Direction;
            /// <summary>
            /// Horizontal push in half pixels for MoveObject, or the 8.8 fraction used by
            /// FlyToPoint.
            /// </summary>
            public int XAccel;
            /// <summary>
            /// Vertical speed in quarter pixels for Gravity; also a bubble's rise, the whale's up
            /// or down direction, or a FlyToPoint fraction.
            /// </summary>
            public int YAccel;
            /// <summary>
            /// From the file it is a door's target location or a cannon's firing phase; at run time
            /// it is a countdown for knockback, fragment life or boss death.
            /// </summary>
            public int Pause;
            /// <summary>
            /// From the file it is a hero slot, door target slot, totem group or skull slot.
            /// Treasures get their file-order number, and shots and BigGuy count it down.
            /// </summary>
            public int Value;
            /// <summary>
            /// Locks the current animation against behaviour code until PlayAnimation sees it
            /// finish.
            /// </summary>
            public bool NoInterruptAnim;
            public bool NoVisible;
            /// <summary>
            /// Set when an enemy spawns, and cleared only when the hero is far away; it stops a
            /// dead enemy from respawning in view.
            /// </summary>
            public bool AlreadyCreated;
            /// <summary>
            /// Draw pass: 0 first, 1 on top.
            /// </summary>
            public byte Priority;
            public bool Flash;
            public bool InWater;
            public int Life;
            public ObjectAnimation Animations;
            /// <summary>
            /// Becomes false once a non-looping animation has shown its last frame; Dust and the
            /// death check rely on it.
            /// </summary>
            public bool AnimationPlayed;
            /// <summary>
            /// Frame index, animation index within the set, and updates left on the current frame.
            /// </summary>
            public int Frame;
            public int CurrentAnimation;
            public int AnimCounter;
        }

        /// <summary>
        /// Logical screen size: the 256 by 192 play area with a 16-pixel border on each side.
        /// </summary>
        int winWidth=288;
        int winHeight=224;
    }
}
