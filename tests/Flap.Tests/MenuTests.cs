/*
 * Plays the menus through the virtual pad and checks their effects. Volume changes are written to
 * options.sav and read back by a second game in the same process. Difficulty wraps around in both
 * directions. Buying while in trial mode opens the can't-buy menu. Exit asks for confirmation, and
 * only yes ends Run. Each script starts with StartScreenToMainMenu, and menu lines are picked by
 * index with Choose.
 */
using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Flap.Tests
{
    public class MenuTests
    {
        [Fact]
        public void VolumesAreSavedAndComeBackOnTheNextStart()
        {
            GameDriver.Run(d =>
            {
                d.StartScreenToMainMenu();
                d.Choose(2);
                Assert.Same(d.Menu(FlapGame.State.OPTIONS_MENU), d.CurrentMenu);
                // Right on the first options line changes music volume, Down moves to the sound
                // effects line, and Left changes that volume. This is one step each, giving the
                // 0.55 and 0.45 checked below.
                d.Move(Buttons.DPadRight);
                d.Move(Buttons.DPadDown);
                d.Move(Buttons.DPadLeft);
                Assert.Equal(0.55f, d.Flap.MusicVolume, 3);
                Assert.Equal(0.45f, d.Flap.SfxVolume, 3);
                // The file is read back before B leaves the menu, so the new value must already be
                // on disk once the change is made.
                Assert.Contains("0.55", File.ReadAllText(Path.Combine(GameDriver.SaveFolder, "flapxna", "options.sav")));
                d.Press(Buttons.B);
                Assert.Same(d.Menu(FlapGame.State.MAIN_MENU), d.CurrentMenu);
            });
            // The second game keeps the save folder. Two extra frames pass after reaching the main
            // menu before the restored volumes are read.
            GameDriver.Run(d =>
            {
                d.StartScreenToMainMenu();
                d.Frames(2);
                Assert.Equal(0.55f, d.Flap.MusicVolume, 3);
                Assert.Equal(0.45f, d.Flap.SfxVolume, 3);
            }, clearSaves: false);
        }

        [Fact]
        public void DifficultyCyclesBothWays()
        {
            GameDriver.Run(d =>
            {
                d.StartScreenToMainMenu();
                Assert.Equal(GameDifficulty.Normal, d.Flap.Difficulty);
                d.Choose(1);
                Assert.Same(d.Menu(FlapGame.State.CHOOSE_DIFFICULTY_MENU), d.CurrentMenu);
                // From Normal, Right gives Hard and then wraps to Easy. Left walks the same cycle
                // backwards: Easy, then Hard, then Normal.
                d.Move(Buttons.DPadRight);
                Assert.Equal(GameDifficulty.Hard, d.Flap.Difficulty);
                d.Move(Buttons.DPadRight);
                Assert.Equal(GameDifficulty.Easy, d.Flap.Difficulty);
                d.Move(Buttons.DPadLeft);
                Assert.Equal(GameDifficulty.Hard, d.Flap.Difficulty);
                d.Move(Buttons.DPadLeft);
                Assert.Equal(GameDifficulty.Normal, d.Flap.Difficulty);
                d.Press(Buttons.B);
                Assert.Same(d.Menu(FlapGame.State.MAIN_MENU), d.CurrentMenu);
            });
        }

        [Fact]
        public void BuyingInTrialShowsTheCantBuyMenuAndBReturns()
        {
            GameDriver.Run(d =>
            {
                d.StartScreenToMainMenu();
                // The GamerServices stub starts with IsTrialMode true, so the game reports trial
                // mode unless a test changes it.
                Assert.True(d.Flap.IsTrialMode);
                d.Choose(6);
                Assert.Same(d.Menu(FlapGame.State.CANT_BUY_MENU), d.CurrentMenu);
                d.Press(Buttons.B);
                Assert.Same(d.Menu(FlapGame.State.MAIN_MENU), d.CurrentMenu);
            });
        }

        [Fact]
        public void ExitAsksFirstNoStaysAndYesEndsTheGame()
        {
            GameDriver driver = GameDriver.Run(d =>
            {
                d.StartScreenToMainMenu();
                d.Choose(7);
                Assert.Same(d.Menu(FlapGame.State.EXIT_CONFIRM_MENU), d.CurrentMenu);
                // A is pressed with the confirm menu's initial selection, and that choice must
                // leave the game running and go back to the main menu.
                d.Press(Buttons.A);
                Assert.Same(d.Menu(FlapGame.State.MAIN_MENU), d.CurrentMenu);
                d.Choose(7);
                d.Choose(2);
                d.Frames(10);
            });
            // Choosing yes ends Run while the script is still inside Frames(10). Frames then stops
            // early, and GameExited is set because the script had not finished.
            Assert.True(driver.GameExited);
        }
    }
}
