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
    }
}
