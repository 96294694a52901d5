/*
 * Two xUnit tests drive the game through GameDriver.Run. One checks that the start screen is the
 * first menu and that advancing to the main menu starts music. The other checks that a texture
 * requested again after its reference is removed comes back undisposed.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Flap.Tests
{
    public class StartTests
    {
        [Fact]
        public void PressingAOnTheStartScreenOpensTheMainMenuWithMusic()
        {
            GameDriver.Run(d =>
            {
                Assert.Same(d.Menu(FlapGame.State.WAIT_FOR_START), d.CurrentMenu);
                d.StartScreenToMainMenu();
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
            });
        }

        [Fact]
        public void ATextureAskedForAgainAfterItsReferenceIsRemovedIsLoadedAfresh()
        {
            GameDriver.Run(d =>
            {
                // Starts as true so the assertion fails if the game-thread callback never assigns
                // it.
                bool disposed = true;
                d.StartScreenToMainMenu();
                // Texture calls run inside OnGameThread, and the result is read back through the
                // captured local.
                d.OnGameThread(() =>
                {
                    TextureManager.Instance().removeReference("textures/earth_power");
                    disposed = TextureManager.Instance().texture("textures/earth_power").IsDisposed;
                });
                Assert.False(disposed);
            });
        }
    }
}
