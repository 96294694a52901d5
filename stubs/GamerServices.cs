// Stand-in for XNA's Xbox-only Microsoft.Xna.Framework.GamerServices, which MonoGame lacks.
// It is no Xbox LIVE guide, sign-in or marketplace: one local profile, named after the
// operating system's user, signs in on PlayerIndex.One; it is not on Live and may not buy.
// The game stays in trial mode: only a test's own call may change IsTrialMode.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum GameDifficulty
    {
        Easy,
        Normal,
        Hard,
    }

    public enum GamerPresenceMode
    {
        AtMenu,
        GameOver,
        LevelNumber,
    }

    public static class Guide
    {
        static Guide()
        {
            IsTrialMode = true;
        }

        public static bool IsTrialMode { get; internal set; }

        // No guide overlay is ever drawn here.
        public static bool IsVisible
        {
            get { return false; }
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            if (Gamer.SignedInGamers.Count == 0)
            {
                Gamer.SignedInGamers.Add(new SignedInGamer(Environment.UserName, PlayerIndex.One));
            }
        }

        // There is no store to open here.
        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        public static void ShowPlayerReview(PlayerIndex player, Gamer gamer)
        {
        }
    }

    public class Gamer
    {
        public static readonly List<SignedInGamer> SignedInGamers = new List<SignedInGamer>();

        public string Gamertag { get; protected set; }
    }

    public class SignedInGamer : Gamer
    {
        // Raised from GamerServicesComponent.Update, on the game thread, for each new sign-in.
        public static event EventHandler<SignedInEventArgs> SignedIn;

        internal bool Announced;

        internal SignedInGamer(string gamertag, PlayerIndex player)
        {
            Gamertag = gamertag;
            PlayerIndex = player;
            GameDefaults = new GameDefaults();
            Presence = new GamerPresence();
            Privileges = new GamerPrivileges();
        }

        public PlayerIndex PlayerIndex { get; private set; }
        public GameDefaults GameDefaults { get; private set; }
        public GamerPresence Presence { get; private set; }
        public GamerPrivileges Privileges { get; private set; }

        public bool IsSignedInToLive
        {
            get { return false; }
        }

        internal static void Announce(SignedInGamer gamer)
        {
            gamer.Announced = true;
            if (SignedIn != null)
            {
                SignedIn(null, new SignedInEventArgs(gamer));
            }
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class GameDefaults
    {
        public bool MoveWithRightThumbStick { get; } = false;

        public GameDifficulty GameDifficulty { get; } = GameDifficulty.Normal;
    }

    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
        public int PresenceValue { get; set; }
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent
        {
            get { return false; }
        }
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }

        public override void Update(GameTime gameTime)
        {
            foreach (SignedInGamer gamer in Gamer.SignedInGamers.ToArray())
            {
                if (!gamer.Announced)
                {
                    SignedInGamer.Announce(gamer);
                }
            }
            base.Update(gameTime);
        }
    }
}
