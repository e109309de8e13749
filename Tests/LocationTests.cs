/*
 * Checks doors, bosses and saving across locations. Doors are entered by holding Up. Bosses are
 * met by loading their location directly and walking the hero up to them. Tile ids in the location
 * array are read by column and row. The save file at GameDriver.SavesFile is checked for existence
 * and for its last byte, and some tests write it beforehand to set up a state.
 */
using System.IO;
using System.Threading.Tasks;
using OpenTK.Input;
using Xunit;

namespace GameTests
{
    public class LocationTests
    {
        const int idBigGuy = 13;
        const int idWhale = 14;
        const int idCaptain = 15;

        // Holds Up beside a door until the location it leads to is loaded.
        static void EnterDoor(GameDriver driver, int location)
        {
            // Up stays held for up to 200 steps, and the 5 steps after the release let the new
            // location settle before its checks.
            driver.Press(Key.Up);
            Assert.True(driver.StepUntil(() => driver.Get<int>("current_location") == location, 200));
            driver.Release(Key.Up);
            driver.Step(5);
        }

        [Fact]
        public void DoorsLeadToTheirLocationAndSlot()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.PlaceHero(141, 320);
                EnterDoor(driver, 1);
                // Column 10 spans X 160 to 176. The return door must put the hero at slot 2, in
                // column 142 from X 2272 to 2288.
                Assert.InRange(GameDriver.Int(driver.Hero, "X"), 10 * 16, 10 * 16 + 16);
                Assert.Equal("loc1", driver.Get<string>("current_music"));

                driver.PlaceHero(9, 28 * 16);
                EnterDoor(driver, 0);
                Assert.Equal(2, driver.Get<int>("current_slot"));
                Assert.InRange(GameDriver.Int(driver.Hero, "X"), 142 * 16, 142 * 16 + 16);
            }
        }

        // Loads a location as a door does, and walks the hero up to its boss.
        static object MeetBoss(GameDriver driver, int location, int boss_name, int tile_x, int y)
        {
            // Slot 0 is set with the location before LoadLocation so the hero arrives at its first
            // slot, as a door would.
            driver.Set("current_location", location);
            driver.Set("current_slot", 0);
            driver.Call("LoadLocation");
            driver.Set("undead_counter", 100000);
            // The music reader is captured before the boss wakes, so NotSame proves that boss mode
            // switched to a different reader.
            object location_music = driver.Get<object>("game_music_reader");
            driver.PlaceHero(tile_x, y);
            object boss = driver.Find(boss_name);
            Assert.True(driver.StepUntil(() => GameDriver.Int(boss, "Status") != 0, 50));
            Assert.True(driver.Get<bool>("boss_mode"));
            Assert.NotSame(location_music, driver.Get<object>("game_music_reader"));
            return boss;
        }

        // Wears the boss down to its last life, then fights it until it is gone.
        static void Defeat(GameDriver driver, object boss)
        {
            GameDriver.Set(boss, "Life", 1);
            Assert.True(driver.Fight(boss, 1500));
            // Beating Big Guy leaves play for mode 5, where Name may never drop to 0, so either
            // outcome ends the wait.
            Assert.True(driver.StepUntil(() => GameDriver.Int(boss, "Name") == 0 || driver.Get<int>("game_mode") != 2, 300));
        }

        /// <summary>
        /// The array is indexed as [column, row].
        /// </summary>
        static int[,] Tiles(GameDriver driver)
        {
            return driver.Get<int[,]>("location");
        }

        [Fact]
        public void BigGuyClosesHisArenaAndBeatenEndsTheDemo()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                object big_guy = MeetBoss(driver, 1, idBigGuy, 64, 28 * 16);
                // Tile 254 is expected at both ends of the arena once the fight starts, and the
                // save file must exist by then.
                Assert.Equal(254, Tiles(driver)[60, 26]);
                Assert.Equal(254, Tiles(driver)[77, 27]);
                Assert.True(File.Exists(GameDriver.SavesFile));
                Defeat(driver, big_guy);
                Assert.Equal(5, driver.Get<int>("game_mode"));
                // Mode 5 is expected after Big Guy, and the save file must be gone.
                Assert.False(File.Exists(GameDriver.SavesFile));
            }
        }

        [Fact]
        public void CaptainBeatenOpensHisArenaAndIsSaved()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                object captain = MeetBoss(driver, 2, idCaptain, 45, 27 * 16);
                Assert.Equal(254, Tiles(driver)[41, 25]);
                GameDriver.Set(driver.Hero, "Life", 30);
                Defeat(driver, captain);
                // After the Captain, the arena tiles must change to 213 and 196, boss mode must
                // end, and the hero's life must be back at 58 from 30.
                Assert.Equal(213, Tiles(driver)[41, 25]);
                Assert.Equal(196, Tiles(driver)[58, 26]);
                Assert.False(driver.Get<bool>("boss_mode"));
                Assert.Equal(58, GameDriver.Int(driver.Hero, "Life"));
                byte[] save = File.ReadAllBytes(GameDriver.SavesFile);
                // The test expects the save's last byte to be 4 after the Captain and 2 after the
                // Whale.
                Assert.Equal(4, save[save.Length - 1]);

                // Reloading the location must not bring a beaten Captain back.
                driver.Call("LoadLocation");
                Assert.Null(driver.Find(idCaptain));
            }
        }

        [Fact]
        public void WhaleBeatenUnderWaterOpensItsArenaAndIsSaved()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Set("hero_water_proof", true);
                object whale = MeetBoss(driver, 2, idWhale, 112, 62 * 16);
                Assert.Equal(254, Tiles(driver)[109, 60]);
                Assert.Equal(254, Tiles(driver)[126, 61]);
                Defeat(driver, whale);
                Assert.Equal(1, Tiles(driver)[109, 60]);
                Assert.Equal(1, Tiles(driver)[126, 61]);
                Assert.False(driver.Get<bool>("boss_mode"));
                byte[] save = File.ReadAllBytes(GameDriver.SavesFile);
                Assert.Equal(2, save[save.Length - 1]);
            }
        }

        [Fact]
        public void MenuSavesAndContinueRestoresTheGame()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                // Column 20 has a diamond and column 36 the water-proof potion, so 665 treasures
                // are left and both pickups must come back after Continue.
                driver.PlaceHero(20, 320);
                driver.PlaceHero(36, 320);
                Assert.True(driver.StepUntil(() => driver.Get<int>("left_treasure_count") == 665, 200));
                driver.Set("current_slot", 1);
                driver.Tap(Key.Escape);
                driver.Tap(Key.Number3);
                Assert.False(driver.Game.Exists);
            }
            using(GameDriver driver = new GameDriver())
            {
                driver.Tap(Key.Number2);
                Assert.Equal(2, driver.Get<int>("game_mode"));
                Assert.Equal(665, driver.Get<int>("left_treasure_count"));
                Assert.True(driver.Get<bool[,]>("collected_diamants")[0, 0]);
                Assert.True(driver.Get<bool>("hero_water_proof"));
                Assert.Equal(1, driver.Get<int>("current_slot"));
                // 12 * 16 + 8 = 200, the X where the pickup tests find the hero after reloading at
                // slot 1.
                Assert.Equal(12 * 16 + 8, GameDriver.Int(driver.Hero, "X"));
            }
        }

        [Fact]
        public void SaveThatCannotBeWrittenIsGivenUpAndPlayGoesOn()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                File.Delete(GameDriver.SavesFile);
                // A directory at the save path makes every write fail.
                Directory.CreateDirectory(GameDriver.SavesFile); // saves.bin can't be opened as a file
                try
                {
                    // SaveState runs on a task with a 5-second limit, so a save that hangs fails
                    // the test instead of blocking it. Play must still be in mode 2 afterwards.
                    Assert.True(Task.Run(() => driver.Call("SaveState")).Wait(5000));
                    driver.Step(5);
                    Assert.Equal(2, driver.Get<int>("game_mode"));
                }
                finally
                {
                    // The directory is removed even if an assert fails, so later tests can write
                    // saves again.
                    Directory.Delete(GameDriver.SavesFile);
                }
            }
        }

        [Fact]
        public void TakingTheLastTreasureDeletesTheSaveAndPlaysTheFinal()
        {
            // A save here is 6 * 14 + 8 = 92 bytes, and the field set below is byte 88.
            byte[] save = new byte[6 * 14 + 8];
            save[6 * 14 + 4] = 1; // treasures left: 1
            Directory.CreateDirectory(Path.GetDirectoryName(GameDriver.SavesFile));
            File.WriteAllBytes(GameDriver.SavesFile, save);
            using(GameDriver driver = new GameDriver())
            {
                driver.Tap(Key.Number2);
                Assert.Equal(1, driver.Get<int>("left_treasure_count"));
                driver.PlaceHero(24, 320);
                Assert.True(driver.StepUntil(() => driver.Get<int>("game_mode") == 4, 200));
                Assert.False(File.Exists(GameDriver.SavesFile));
                // Space is ignored early in the final (mode 4), and only after 150 more steps does
                // it return to the menu.
                driver.Tap(Key.Space);
                Assert.Equal(4, driver.Get<int>("game_mode"));
                driver.Step(150);
                driver.Tap(Key.Space);
                Assert.Equal(0, driver.Get<int>("game_mode"));
            }
        }
    }
}
