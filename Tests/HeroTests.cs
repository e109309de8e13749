/*
 * Checks the hero's controls and the play-time screens from the keyboard. Each test starts in play
 * at location 0 and presses, releases or taps keys through GameDriver between steps. Results are
 * read back as animation names, hero fields and game values such as game_mode, where 2 is play, 3
 * is the map and 0 is the menu.
 */
using System.Collections.Generic;
using OpenTK.Input;
using Xunit;

namespace GameTests
{
    // Location 0: the ground is at Y 320; tile columns of its objects as the data maker places them.
    public class HeroTests
    {
        [Fact]
        public void HeroRunsCrouchesJumpsAndSwingsHisSwordInTurn()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                object hero = driver.Hero;
                int x = GameDriver.Int(hero, "X");
                driver.Press(Key.Right);
                driver.Step(30);
                Assert.Equal("HeroRun", driver.AnimationName(hero));
                driver.Release(Key.Right);
                Assert.True(GameDriver.Int(hero, "X") > x + 40);
                // After 30 steps of running, the view's x_home must have moved past 16.
                Assert.True(driver.Get<int>("x_home") > 16);

                driver.Press(Key.Down);
                driver.Step(2);
                Assert.Equal("HeroCrouch", driver.AnimationName(hero));
                driver.Release(Key.Down);

                // Y falls as the hero rises: the jump must take him above 290 within 20 steps and
                // bring him back to the ground within 60.
                driver.Tap(Key.Up);
                Assert.True(driver.StepUntil(() => GameDriver.Int(hero, "Y") < 290, 20));
                Assert.True(driver.StepUntil(() => GameDriver.Int(hero, "Y") == 320, 60));

                driver.Tap(Key.Space);
                Assert.Equal("HeroAttack0", driver.AnimationName(hero));
                // The second swing is tapped 12 steps after the first and must show the next
                // attack animation, HeroAttack1, instead of restarting HeroAttack0.
                driver.Step(12);
                driver.Tap(Key.Space);
                Assert.Equal("HeroAttack1", driver.AnimationName(hero));
            }
        }

        [Fact]
        public void DoubleJumpOnlyWithTheRedPotion()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                // Up is tapped again 6 steps into the jump. Without double_jump the counter must
                // stay at 1, and the 60 steps after let the hero land before the potion flag is
                // set.
                driver.Tap(Key.Up);
                driver.Step(6);
                driver.Tap(Key.Up);
                Assert.Equal(1, driver.Get<int>("jump_counter"));
                driver.Step(60);

                driver.Set("double_jump", true);
                driver.Tap(Key.Up);
                driver.Step(6);
                driver.Tap(Key.Up);
                Assert.Equal(2, driver.Get<int>("jump_counter"));
            }
        }

        [Fact]
        public void StatusBarFollowsTheViewAndShowsTreasuresLeft()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.PlaceHero(60, 320);
                driver.Step(250);
                object status_bar = driver.Get<object>("status_bar");
                // The status bar must sit 4 pixels right of the view's left edge after 250 steps.
                Assert.Equal(driver.Get<int>("x_home") + 4, GameDriver.Int(status_bar, "X"));
                // Nothing is collected yet, so 666 treasures are left and every digit shows D6.
                foreach(object digit in driver.Get<object[]>("left_treasure_digits"))
                    Assert.Equal("D6", driver.AnimationName(digit));
                Assert.Equal("LastDiamant0", driver.AnimationName(driver.Get<object>("last_diamant")));
            }
        }

        [Fact]
        public void TypingTheRefillWordRefillsLifeUnlessTooSlow()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                object hero = driver.Hero;
                GameDriver.Set(hero, "Life", 10);
                foreach(Key key in new Key[] { Key.L, Key.V, Key.D })
                    driver.Tap(key);
                // The 40-step pause splits the word in two, and the test expects no refill from
                // that. Typed together, the same six letters must restore the life to 58.
                driver.Step(40);
                foreach(Key key in new Key[] { Key.L, Key.O, Key.H })
                    driver.Tap(key);
                Assert.Equal(10, GameDriver.Int(hero, "Life"));

                driver.Step(40);
                foreach(Key key in new Key[] { Key.L, Key.V, Key.D, Key.L, Key.O, Key.H })
                    driver.Tap(key);
                Assert.Equal(58, GameDriver.Int(hero, "Life"));
            }
        }

        [Fact]
        public void MapShowsUntilAKeyIsPressed()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Tap(Key.M);
                Assert.Equal(3, driver.Get<int>("game_mode"));
                driver.Step(10);
                Assert.Equal(3, driver.Get<int>("game_mode"));
                driver.Tap(Key.Space);
                Assert.Equal(2, driver.Get<int>("game_mode"));
            }
        }

        [Fact]
        public void PauseGoesToTheMenuAndTwoReturnsToPlay()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Tap(Key.E);
                Assert.Equal(0, driver.Get<int>("game_mode"));
                driver.Tap(Key.Number2);
                Assert.Equal(2, driver.Get<int>("game_mode"));
                Assert.Equal("loc0", driver.Get<string>("current_music"));
            }
        }
    }
}
