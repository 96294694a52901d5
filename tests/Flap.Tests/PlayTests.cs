/*
 * Plays level 1 with the real game and checks combat rules: a bomb destroys a building once and
 * scores its hit points, a bomb touching two gryphons or two snake sections deals damage once, an
 * arrow hit costs 10 hit points, a bound spell trades mana for health, pausing and quitting clears
 * the level, and losing the last life saves the score. Tests set positions, hit points and lives
 * directly, and fire shots from the game thread with OnGameThread so each result is seen a known
 * number of frames later.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Flap.Tests
{
    public class PlayTests
    {
        internal static void StartLevel1(GameDriver d)
        {
            d.StartScreenToMainMenu();
            d.Choose(0);
            d.Choose(0);
            Assert.Same(d.Menu(FlapGame.State.START_LEVEL), d.CurrentMenu);
            d.Press(Buttons.A);
            Assert.Null(d.CurrentMenu);
        }

        [Fact]
        public void ABombDestroysTheBuildingBelowOnceAndScores()
        {
            GameDriver.Run(d =>
            {
                StartLevel1(d);
                d.Frames(30);
                // Thirty frames in, the first building that is alive, visible, right of x 300 and
                // 128 pixels wide is taken.
                Building house = ((List<Building>)d.Field(d.Flap.Background, "_building"))
                    .First(b => b.IsAlive && b.Visible && b.Position.X > 300 && b.SourceRectangle.Width == 128);
                // The dragon is put 37 pixels left of and 200 above the house, so a bomb dropped
                // from there falls on it.
                d.Flap.Dragon.Position = new Vector2(house.Position.X - 37, house.Position.Y - 200);
                d.Press(Buttons.RightTrigger);
                d.Until(() => !house.IsAlive, 120);
                d.Frames(2);
                // A single kill scores exactly the house's MaxHitPoints. The two extra frames give
                // the score and the explosion time to appear.
                Assert.Equal(house.MaxHitPoints, d.Flap.Dragon.Score);
                // Exactly one living ground explosion shows that the building was destroyed only
                // once.
                Assert.Single((GroundExplosion[])d.Field(d.Flap, "_explosion"), e => e.IsAlive);
            });
        }

        [Fact]
        public void ABombTouchingTwoTargetsOrTwoSnakeSectionsHitsOnce()
        {
            GameDriver.Run(d =>
            {
                StartLevel1(d);
                Bomb bomb = ((Bomb[])d.Field(d.Flap.Dragon, "_bombs"))[0];
                List<Gryphon> pair = null;
                Snake snake = null;
                // The actors are created in one frame and placed in the next, so they already
                // exist when their positions are set.
                d.OnGameThread(() => { pair = d.Flap.Background.createGryphon(); snake = d.Flap.Background.createSnake(); });
                d.OnGameThread(() =>
                {
                    pair.ForEach(g => g.Position = new Vector2(400, 100));
                    snake.Position = new Vector2(800, 150);
                });
                // The point given to fire is (355, 84), since 400 + 40 - 85 = 355 and 100 + 16 -
                // 32 = 84. The snake case below removes the same 85 and 32 from its aim point, so
                // the bomb lands on the two gryphons stacked at (400, 100).
                d.OnGameThread(() => bomb.fire(new Vector2(400 + 40 - 85, 100 + 16 - 32)));
                d.Frames(1);
                // Both gryphons are at the same spot, yet only one of them may lose hit points.
                Assert.Single(pair, g => g.HitPoints < g.MaxHitPoints);

                snake.HitPoints = 100;
                List<Snake.Section> sections = (List<Snake.Section>)d.Field(snake, "_section");
                d.OnGameThread(() =>
                {
                    // A 32 pixel box centred between two neighbouring sections touches both.
                    Rectangle a = Box(snake.Position + sections[1].offset(), sections[1].Texture);
                    Rectangle b = Box(snake.Position + sections[2].offset(), sections[2].Texture);
                    // This is the centre of the overlap of the two boxes, or of the gap between
                    // them. For example, boxes spanning x 0 to 32 and 24 to 56 give (24 + 32) / 2
                    // = 28.
                    Vector2 centre = new Vector2(Math.Max(a.Left, b.Left) + Math.Min(a.Right, b.Right), Math.Max(a.Top, b.Top) + Math.Min(a.Bottom, b.Bottom)) / 2;
                    bomb.fire(centre - new Vector2(16 + 85, 16 + 32));
                });
                d.Frames(1);
                // Starting from 100 hit points, a single hit leaves 100 minus one bomb's damage,
                // even though the bomb touches two sections.
                Assert.Equal(100 - bomb.Damage(), snake.HitPoints);
            });
        }

        /// <summary>
        /// Builds a rectangle at the position, sized to the whole texture.
        /// </summary>
        private static Rectangle Box(Vector2 position, Texture2D texture)
        {
            return new Rectangle((int)position.X, (int)position.Y, texture.Width, texture.Height);
        }

        [Fact]
        public void AnArrowHitCostsHitPoints()
        {
            GameDriver.Run(d =>
            {
                StartLevel1(d);
                Dragon dragon = d.Flap.Dragon;
                // The arrow starts 200 pixels right of the dragon's centre, unlit and unaffected
                // by gravity.
                d.Flap.fireArrow(dragon.CentrePosition + new Vector2(200, 0), new Arrow.ArrowState
                    { Flaming = Arrow.FlamingState.EXTINGUISHED, Gravity = Arrow.GravityAffected.IGNORE_GRAVITY });
                d.Until(() => dragon.HitPoints < 100, 120);
                // One unlit arrow costs 10 of the dragon's 100 hit points.
                Assert.Equal(90, dragon.HitPoints);
            });
        }

        [Fact]
        public void CastingABoundSpellSpendsManaAndRunsIt()
        {
            GameDriver.Run(d =>
            {
                StartLevel1(d);
                Dragon dragon = d.Flap.Dragon;
                dragon.HitPoints = 40;
                dragon.mana(20);
                d.Press(Buttons.B);
                // Casting costs 5 of the 20 mana and restores 50 hit points, from 40 to 90.
                Assert.Equal(15, dragon.Mana);
                Assert.Equal(90, dragon.HitPoints);
            });
        }

        [Fact]
        public void PauseQuitYesReturnsToTheMainMenuWithTheLevelCleared()
        {
            GameDriver.Run(d =>
            {
                StartLevel1(d);
                d.Press(Buttons.Start);
                Assert.Same(d.Menu(FlapGame.State.INGAME_PAUSE_MENU), d.CurrentMenu);
                d.Choose(5);
                Assert.Same(d.Menu(FlapGame.State.INGAME_EXIT_CONFIRM_MENU), d.CurrentMenu);
                d.Choose(2);
                Assert.Same(d.Menu(FlapGame.State.MAIN_MENU), d.CurrentMenu);
                // Quitting empties the background's building list, so no level state carries over
                // to the main menu.
                Assert.Empty((List<Building>)d.Field(d.Flap.Background, "_building"));
            });
        }

        [Fact]
        public void LosingTheLastLifeSavesTheScoreAndANewGameStarts()
        {
            GameDriver.Run(d =>
            {
                StartLevel1(d);
                Dragon dragon = d.Flap.Dragon;
                // A game with every spell, the last one selected, as a later level would have.
                dragon.setAvailablePowerup(8);
                d.Move(Buttons.DPadLeft);
                dragon.setScore(123);
                // With no lives and no hit points left, the next arrow hit ends the game.
                dragon.Lives = 0;
                dragon.HitPoints = 0;
                d.Flap.fireArrow(dragon.CentrePosition + new Vector2(200, 0), new Arrow.ArrowState
                    { Flaming = Arrow.FlamingState.EXTINGUISHED, Gravity = Arrow.GravityAffected.IGNORE_GRAVITY });
                d.Until(() => d.CurrentMenu == d.Menu(FlapGame.State.GAME_OVER), 600);
                // The score must already be in the save file once the GAME_OVER menu is shown.
                Assert.Contains("<Score>123</Score>", File.ReadAllText(Path.Combine(GameDriver.SaveFolder, "flapxna", "highscoretable.sav")));
                d.Choose(1);
                d.Choose(0);
                Assert.Same(d.Menu(FlapGame.State.START_LEVEL), d.CurrentMenu);
                d.Press(Buttons.A);
                // After game over, a new game from START_LEVEL starts at level 1 again.
                Assert.Equal(1, d.Flap.Background.Level);
            });
        }
    }
}
