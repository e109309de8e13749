/*
 * Checks pickups and hazards in location 0 by placing the hero on their tile columns and reading
 * the hero's Life and game values. The hero's life is 58 when full, and the Life helper reads it
 * through GameDriver.
 */
using System.Linq;
using Xunit;

namespace GameTests
{
    public class PickupTests
    {
        const int idBlueDiamant = 16;
        const int idBanner = 249;
        const int idBubble = 254;

        static int Life(GameDriver driver)
        {
            return GameDriver.Int(driver.Hero, "Life");
        }

        [Fact]
        public void DiamondFliesToTheStatusBarAndStaysTaken()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.PlaceHero(22, 320);
                // The diamond at column 22 brings the count from 666 to 665 and marks
                // collected_diamants[0, 1].
                Assert.True(driver.StepUntil(() => driver.Get<int>("left_treasure_count") == 666 - 1, 200));
                Assert.Equal(1, driver.Get<int>("last_diamant_num"));
                Assert.True(driver.Get<bool[,]>("collected_diamants")[0, 1]);
                // Reloading must rebuild the untaken diamond with idBlueDiamant, but nothing with
                // the id one above it, the taken one.
                driver.Call("LoadLocation");
                Assert.NotNull(driver.Find(idBlueDiamant));
                Assert.Null(driver.Find(idBlueDiamant + 1));
            }
        }

        [Fact]
        public void BottleGivesLifeAndSkullSetsTheCheckpointWithFullLife()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                GameDriver.Set(driver.Hero, "Life", 20);
                driver.PlaceHero(16, 320);
                // The bottle at column 16 adds 29, so 20 becomes 49.
                Assert.True(driver.StepUntil(() => Life(driver) == 20 + 29, 200));

                GameDriver.Set(driver.Hero, "Life", 20);
                // The skull at column 10 must refill to 58 at once and make slot 1 the current
                // slot.
                driver.PlaceHero(10, 320);
                Assert.Equal(58, Life(driver));
                Assert.Equal(1, driver.Get<int>("current_slot"));
            }
        }

        [Fact]
        public void PotionsGiveWaterProofAndDoubleJumpWithTheirBanners()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.PlaceHero(36, 320);
                Assert.True(driver.Get<bool>("hero_water_proof"));
                Assert.Equal("WProof", driver.AnimationName(driver.Find(idBanner)));

                driver.PlaceHero(30, 272);
                Assert.True(driver.Get<bool>("double_jump"));
                // FindAll is used because the water-proof banner may still be shown when the
                // double-jump one appears.
                Assert.Contains("DJump", driver.FindAll(idBanner).Select(driver.AnimationName));
            }
        }

        [Fact]
        public void SpikesHurtAndThrowTheHeroUp()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.PlaceHero(41, 320);
                // The spikes at column 41 must take 20 within 20 steps, leaving 38, and a negative
                // YAccel shows the hero sent upward.
                Assert.True(driver.StepUntil(() => Life(driver) == 58 - 20, 20));
                Assert.True(GameDriver.Int(driver.Hero, "YAccel") < 0);
            }
        }

        [Fact]
        public void WaterDrainsLifeWithoutTheBluePotionAndDeathReloadsAtTheCheckpoint()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                // The skull is touched first so that death reloads at slot 1, X 12 * 16 + 8 = 200,
                // with full life.
                driver.PlaceHero(10, 320);
                driver.PlaceHero(118, 352);
                Assert.True(Life(driver) < 58);
                Assert.True(driver.StepUntil(() => driver.Find(idBubble) != null, 20));
                Assert.True(driver.StepUntil(() => GameDriver.Int(driver.Hero, "X") == 12 * 16 + 8, 300));
                Assert.Equal(58, Life(driver));
            }
        }

        [Fact]
        public void WaterProofHeroKeepsHisLifeInWater()
        {
            using(GameDriver driver = GameDriver.InPlay())
            {
                driver.Set("hero_water_proof", true);
                driver.Set("undead_counter", 100000);
                driver.PlaceHero(118, 352);
                driver.Step(100);
                Assert.Equal(58, Life(driver));
            }
        }
    }
}
