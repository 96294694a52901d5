/*
 * Runs whole games through GameDriver to check what happens across a level: a killed boss leads to
 * level 2, a saved best level lets a new game start at level 5, a knight dies with its building, a
 * cleared bonus section gives a life, the shield effect changes a sprite's pixels, and building a
 * boss twice leaves its loaded settings as they were. Actors are created, and anything is drawn,
 * inside OnGameThread. Plain field reads and writes, such as positions and hit points, are done
 * from the script thread between frames while the game waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using FlapSettings;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Flap.Tests
{
    public class LevelTests
    {
        /// <summary>Flies over the target and drops bombs until it is destroyed.</summary>
        private static void BombUntilDead(GameDriver d, Actor target, Func<Rectangle> box)
        {
            VirtualPad.Button(Buttons.RightTrigger, true);
            for (int i = 0; target.IsAlive; i++)
            {
                // The cap is 600 frames, ten seconds at 60 frames a second.
                Assert.True(i < 600, "target still alive");
                // box() is called again on every frame, so the dragon follows a target that moves.
                // The dragon is placed 101 pixels left of the box's centre and 100 above its top,
                // never above y 0.
                d.Flap.Dragon.Position = new Vector2(box().Center.X - 101, Math.Max(0, box().Top - 100));
                d.Frames(1);
            }
            VirtualPad.Button(Buttons.RightTrigger, false);
        }

        [Fact]
        public void KillingTheBossLeadsToTheNextLevel()
        {
            GameDriver.Run(d =>
            {
                PlayTests.StartLevel1(d);
                // The boss is created on the game thread because building it loads content. It can
                // only be read back from Background once that frame has run.
                d.OnGameThread(d.Flap.Background.createBoss);
                Boss boss = d.Flap.Background.Boss;
                Assert.True(d.Flap.Background.IsBossActive());
                // With one hit point left, the first bomb that reaches the boss kills it.
                boss.HitPoints = 1;
                BombUntilDead(d, boss, () => new Rectangle((int)(boss.Position.X - boss.Origin.X), (int)(boss.Position.Y - boss.Origin.Y), boss.SourceRectangle.Width, boss.SourceRectangle.Height));
                // The dragon is kept alive so that no lost life pauses the countdown.
                d.Until(() => (d.Flap.Dragon.HitPoints = 100) > 0 && d.CurrentMenu == d.Menu(FlapGame.State.START_LEVEL), 900);
                // The level number is checked only once the START_LEVEL menu has appeared after
                // the boss's death.
                Assert.Equal(2, d.Flap.Background.Level);
            });
        }

        [Fact]
        public void ASavedBestLevelOfFiveUnlocksLevelFive()
        {
            // The name is Environment.UserName, the gamertag the GamerServices stub signs in with,
            // so this record counts as the local player's own best.
            HighscoreTable.ScoreRecord best = new HighscoreTable.ScoreRecord { Name = Environment.UserName, Score = 500, Level = 5 };
            HighscoreTable.CompleteScoreRecord table = new HighscoreTable.CompleteScoreRecord
            {
                _scoreLine = new List<HighscoreTable.ScoreRecord> { best },
                _playerLevelEntry = new List<HighscoreTable.ScoreRecord> { best },
                _playerScoreEntry = new List<HighscoreTable.ScoreRecord> { best },
            };
            // The file goes where the Storage stub puts a container named flapxna: a subfolder of
            // FLAP_SAVE_DIR, which Run sets to SaveFolder. Run is called with clearSaves false so
            // the file is kept.
            Directory.CreateDirectory(Path.Combine(GameDriver.SaveFolder, "flapxna"));
            using (Stream file = File.Create(Path.Combine(GameDriver.SaveFolder, "flapxna", "highscoretable.sav")))
            {
                new XmlSerializer(typeof(HighscoreTable.CompleteScoreRecord), new[] { typeof(List<HighscoreTable.ScoreRecord>) }).Serialize(file, table);
            }
            GameDriver.Run(d =>
            {
                d.StartScreenToMainMenu();
                d.Choose(0);
                d.Choose(1);
                Assert.Same(d.Menu(FlapGame.State.START_LEVEL), d.CurrentMenu);
                d.Press(Buttons.A);
                Assert.Equal(5, d.Flap.Background.Level);
                Assert.Equal(6, d.Flap.Dragon.nPowerups());
            }, clearSaves: false);
        }

        [Fact]
        public void AKnightOnADestroyedBuildingDiesWithIt()
        {
            GameDriver.Run(d =>
            {
                PlayTests.StartLevel1(d);
                List<Knight> knights = (List<Knight>)d.Field(d.Flap.Background, "_knight");
                Knight knight = null;
                // The lambda stores each candidate in knight, so the building can be read from it
                // afterwards. Only a knight whose building is visible and left of x 1000 is taken,
                // and the wait can last up to 3000 frames.
                d.Until(() => (knight = knights.Find(k => k.Parent != null && k.Parent.Visible && k.Parent.Position.X < 1000)) != null, 3000);
                Actor building = knight.Parent;
                // The bombs fall on the building's left edge, clear of the knight on its roof.
                BombUntilDead(d, building, () => new Rectangle((int)building.Position.X - 8, (int)building.Position.Y, 32, 1));
                Assert.False(knight.IsAlive);
            });
        }

        [Fact]
        public void ASailDrawnWithTheShieldEffectIsTinted()
        {
            GameDriver.Run(d =>
            {
                // Both buffers are row-major, 64 pixels to a row, matching the 64 by 160 render
                // targets, so pixel (x, y) sits at y * 64 + x.
                Color[] plain = new Color[64 * 160], shielded = new Color[64 * 160];
                d.StartScreenToMainMenu();
                d.OnGameThread(() =>
                {
                    RotatingAnimation sail = new RotatingAnimation(d.Flap, d.Flap.Content, "settings/animations/windmill_sail");
                    Effect shield = EffectManager.Instance().effect("effects/shield");
                    shield.Parameters["amount"].SetValue(1.0f);
                    foreach (Color[] pixels in new[] { plain, shielded })
                    {
                        using (RenderTarget2D target = new RenderTarget2D(d.Flap.GraphicsDevice, 64, 160))
                        {
                            d.Flap.GraphicsDevice.SetRenderTarget(target);
                            // The plain pass renders with a null effect; only the second pass uses
                            // the shield effect, with amount set to 1.
                            sail.Render(d.Flap.SpriteBatch, Vector2.Zero, pixels == plain ? null : shield);
                            d.Flap.GraphicsDevice.SetRenderTarget(null);
                            // The render target is unset before GetData, so its contents are read
                            // back only after drawing to it has ended.
                            target.GetData(pixels);
                        }
                    }
                });
                // The sail is drawn at its offset (48, 48) less its origin (8, 0): x 40 to 56, y 48 on.
                Assert.NotEqual(plain[100 * 64 + 48], shielded[100 * 64 + 48]);
            });
        }

        [Fact]
        public void DestroyingAWholeBonusSectionGivesALife()
        {
            GameDriver.Run(d =>
            {
                PlayTests.StartLevel1(d);
                // Three lives at the start of level 1 is the baseline for the single extra life
                // checked at the end.
                Assert.Equal(3, d.Flap.Dragon.Lives);
                object section = ((System.Collections.IList)d.Field(d.Flap.Background, "_bonusSection"))[0];
                // The loop runs over a copy, so if the section's own list changes while its
                // buildings are bombed, the enumeration still works.
                foreach (Building b in new List<Building>((List<Building>)d.Field(section, "_building")))
                {
                    BombUntilDead(d, b, () => new Rectangle((int)b.Position.X, (int)b.Position.Y, b.SourceRectangle.Width, b.SourceRectangle.Height));
                }
                Assert.Equal(4, d.Flap.Dragon.Lives);
            });
        }

        [Fact]
        public void ABossBuiltAgainKeepsItsEarthPowerPositions()
        {
            GameDriver.Run(d =>
            {
                BossSettings settings = null;
                Vector2 start = Vector2.Zero;
                d.StartScreenToMainMenu();
                for (int i = 0; i < 2; i++)
                {
                    d.Choose(0);
                    d.Choose(0);
                    d.Press(Buttons.A);
                    if (settings == null)
                    {
                        // ContentManager hands back the same cached object for the same asset
                        // name, so settings is the instance the boss is built from. Any in-place
                        // change that the first boss made to it would still show after the second
                        // boss is built.
                        settings = d.Flap.Content.Load<BossSettings>("settings/bosses/siege_engine");
                        start = settings.EarthPower[0].StartPosition;
                    }
                    d.OnGameThread(d.Flap.Background.createBoss);
                    d.Press(Buttons.Start);
                    d.Choose(5);
                    d.Choose(2);
                }
                Assert.Equal(start, settings.EarthPower[0].StartPosition);
            });
        }
    }
}
