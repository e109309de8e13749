/*
 * Checks enemy behaviour in location 0. Each test places the hero at a tile column near an enemy,
 * steps the game and reads the enemy's fields by name through GameDriver. Enemies are looked up by
 * the numeric ids below. Most tests set undead_counter to 100000 before the hero meets anything.
 * StepUntil is given a step limit, and the asserts require its condition to come true within it,
 * or, for the seashell on land, never to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Input;
using Xunit;

namespace GameTests
{
    public class EnemyTests
    {
        const int idCrabby = 2;
        const int idPinkstar = 4;
        const int idCannon = 5;
        const int idSeashell = 6;
        const int idTotem1 = 7;
        const int idTotem2 = 8;
        const int idTotem3 = 9;
        const int idBullet = 252;

        [Fact]
        public void CrabbyJumpsRunsAttacksDiesOfTwoHitsAndComesBack()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Set("undead_counter", 100000);
                driver.PlaceHero(44, 320);
                object crabby = driver.Find(idCrabby);
                HashSet<string> seen = new HashSet<string>();
                // seen.Add returns false for a name already recorded, so the condition is true
                // only on a step that brings a new animation while EnemyAttack has been seen. For
                // example, Jump, Run, Run, Attack passes on the fourth step. Add runs every step,
                // so every name shown along the way is kept for the checks below.
                Assert.True(driver.StepUntil(() => seen.Add(driver.AnimationName(crabby)) && seen.Contains("EnemyAttack"), 300));
                Assert.Contains("EnemyJump", seen);
                Assert.Contains("EnemyRun", seen);

                Assert.True(driver.Fight(crabby, 600));
                Assert.True(driver.StepUntil(() => (bool)GameDriver.Get(crabby, "NoActivated"), 200));

                // The test moves the hero far off and then back, and afterwards expects the crabby
                // active again with Life 2, the two hits the test name says kill it.
                driver.PlaceHero(150, 320);
                driver.PlaceHero(44, 320);
                Assert.False((bool)GameDriver.Get(crabby, "NoActivated"));
                Assert.Equal(2, GameDriver.Int(crabby, "Life"));
            }
        }

        [Fact]
        public void PinkstarRollsAtTheHero()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Set("undead_counter", 100000);
                driver.PlaceHero(74, 320);
                object pinkstar = driver.Find(idPinkstar);
                Assert.True(driver.StepUntil(() => driver.AnimationName(pinkstar) == "EnemyPrepareAttack", 300));
                Assert.True(driver.StepUntil(() => GameDriver.Int(pinkstar, "Status") == 2 && driver.AnimationName(pinkstar) == "EnemyAttack", 100));
            }
        }

        [Fact]
        public void SpikesKillEnemies()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Set("undead_counter", 100000);
                driver.PlaceHero(30, 320);
                object crabby = driver.Find(idCrabby);
                // Column 41 is where PickupTests find spikes; 41 * 16 + 8 = 664 is the centre of
                // that 16-pixel column.
                GameDriver.Set(crabby, "X", 41 * 16 + 8);
                GameDriver.Set(crabby, "Y", 320);
                Assert.True(driver.StepUntil(() => GameDriver.Int(crabby, "Life") == 0, 50));
                Assert.True(driver.StepUntil(() => driver.AnimationName(crabby) == "EnemyDead", 50));
            }
        }

        [Fact]
        public void CannonFiresAtTheHeroAndThreeHitsDestroyIt()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.PlaceHero(84, 320);
                object hero = driver.Hero;
                Assert.True(driver.StepUntil(() => driver.Find(idBullet) != null, 150));
                // A single hit is expected to take 11 from the 58 the hero starts with, leaving
                // 47.
                Assert.True(driver.StepUntil(() => GameDriver.Int(hero, "Life") == 58 - 11, 100));
                // The start is taken as 84 * 16 + 8 = 1352, so the hero must end up below 1336,
                // more than one tile to the left.
                Assert.True(driver.StepUntil(() => GameDriver.Int(hero, "X") < 84 * 16 + 8 - 16, 50)); // knocked back

                // undead_counter is raised only here, after the hit and knockback checks, so those
                // run with the game's own setting.
                driver.Set("undead_counter", 100000);
                driver.PlaceHero(90, 320);
                object cannon = driver.Find(idCannon);
                Assert.True(driver.Fight(cannon, 600));
                Assert.True(driver.StepUntil(() => (bool)GameDriver.Get(cannon, "NoActivated"), 50));
            }
        }

        [Fact]
        public void DestroyedLowerTotemDropsThoseAbove()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Set("undead_counter", 100000);
                driver.PlaceHero(102, 320);
                object totem1 = driver.Find(idTotem1);
                object totem2 = driver.Find(idTotem2);
                object totem3 = driver.Find(idTotem3);
                int y1 = GameDriver.Int(totem1, "Y");
                int y2 = GameDriver.Int(totem2, "Y");
                // totem3 is the one fought. The two above it must then each sit exactly 21 lower,
                // and totem2 must still have a Life of 3.
                Assert.True(driver.Fight(totem3, 600));
                Assert.True(driver.StepUntil(() => (bool)GameDriver.Get(totem3, "NoActivated"), 50));
                Assert.Equal(y1 + 21, GameDriver.Int(totem1, "Y"));
                Assert.Equal(y2 + 21, GameDriver.Int(totem2, "Y"));
                Assert.Equal(3, GameDriver.Int(totem2, "Life"));
            }
        }

        [Fact]
        public void SeashellFiresOnlyWhileTheHeroIsInWater()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Set("undead_counter", 100000);
                driver.Set("hero_water_proof", true);
                driver.PlaceHero(114, 320);
                object seashell = driver.Find(idSeashell);
                // GameDriver.Get returns object, so == compares references. A bullet counts as the
                // seashell's only if it holds the very same Animations object as the seashell.
                Func<bool> shell_bullet = () => driver.FindAll(idBullet).Any(obj => GameDriver.Get(obj, "Animations") == GameDriver.Get(seashell, "Animations"));
                Assert.False(driver.StepUntil(shell_bullet, 260));
                // Column 118 at Y 352 is the water spot the pickup tests also use;
                // hero_water_proof keeps the hero there for the whole wait.
                driver.PlaceHero(118, 352);
                Assert.True(driver.StepUntil(shell_bullet, 260));
            }
        }
    }
}
