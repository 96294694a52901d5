/*
 * Runs a side-scrolling dragon game on XNA: it builds the shared sprite batch, fonts, menus, sound
 * and texture managers, then drives every frame by routing gamepad input to the active menu and
 * updating the game components (dragon, background, explosion, flash and arrow pools) in their
 * registration order. Menus are a small state machine: callbacks invoked from a menu set _nextMenu
 * (and push onto _previousMenu for back navigation), and Update swaps it in only after the current
 * menu is dismissed. Gamer services provide sign-in, presence and storage-device selection;
 * options and the high-score table are stored as XML files in one storage container. Pooled
 * effects are reused by finding the first instance whose IsAlive is false, and sprites query
 * getLightValues for up to two nearby scene lights plus a fixed flat light.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

namespace Flap
{
	/// <summary>
	/// Game root object; other components reach shared state (dragon, background, settings, sprite
	/// batch, fonts, random source, lights) through it.
	/// </summary>
	public class FlapGame : Microsoft.Xna.Framework.Game
	{
        /// <summary>
        /// Shape written to and read from options.sav with XmlSerializer, so these public fields
        /// are what gets persisted.
        /// </summary>
        public struct OptionsData
        {
            public float MusicVolume;
            public float SfxVolume;
        }

        /// <summary>
        /// Game phases; a GameMenu is registered for most of them in Initialize, but none for
        /// PLAYING_LEVEL or THANK_YOU_MENU, so indexing _menu with either throws
        /// KeyNotFoundException.
        /// </summary>
        public enum State
        {
            WAIT_FOR_START,
            MAIN_MENU,
            OPTIONS_MENU,
            START_LEVEL,
            PLAYING_LEVEL,
            LOST_LIFE,
            GAME_OVER,
            INGAME_PAUSE_MENU,
            CONTROLS_MENU,
            HOW_TO_PLAY_MENU,
            HOW_TO_PLAY_SPELLS_MENU,
            CHOOSE_START_LEVEL,
            CREDITS_MENU,
            EXIT_CONFIRM_MENU,
            CHOOSE_DIFFICULTY_MENU,
            THANK_YOU_MENU,
            CANT_BUY_MENU,
            INGAME_EXIT_CONFIRM_MENU,
          }

		private GraphicsDeviceManager _graphics;
        private SpriteBatch _spriteBatch;
        private Dragon _dragon;
        private Vector2 _position;
        private Background _background;
        private SpriteFont _mainFont;
        private SpriteFont _bigFont;
        private SpriteFont _menuFont;
        private SpriteFont _menuCopyrightFont;
        /// <summary>
        /// HUD anchors; these initial values are overwritten in LoadContent from the title-safe
        /// area, and each Drop1/Drop2 pair holds the two black shadow copies drawn under the
        /// coloured text.
        /// </summary>
        private Vector2 _scorePosition = new Vector2(280, 0);
        private Vector2 _scorePositionDrop1 = new Vector2(280, 0);
        private Vector2 _scorePositionDrop2 = new Vector2(280, 0);
        private Vector2 _hpPosition = new Vector2(80f, 20);
        private Vector2 _hpPositionDrop1 = new Vector2(80f, 20);
        private Vector2 _hpPositionDrop2 = new Vector2(80f, 20);
        private Vector2 _bosshpPosition = new Vector2(80f, 20);
        private Vector2 _bosshpPositionDrop1 = new Vector2(80f, 20);
        private Vector2 _bosshpPositionDrop2 = new Vector2(80f, 20);
        private Vector2 _bossshieldPosition = new Vector2(80f, 20);
        private Vector2 _bossshieldPositionDrop1 = new Vector2(80f, 20);
        private Vector2 _bossshieldPositionDrop2 = new Vector2(80f, 20);
        /// <summary>
        /// Placed one text line below the score in LoadContent.
        /// </summary>
        private Vector2 _trialModePosition;
        private Vector2 _trialModePositionDrop1;
        private Vector2 _manaPosition = new Vector2(0f, 40f);
        private Color _scoreColour = Color.Yellow;
        /// <summary>
        /// Loaded from content in Initialize; anything reading Settings before that sees null.
        /// </summary>
        private FlapSettings.GlobalSettings _settings;
        private Texture2D _dragonLife;
        private Texture2D _healthTexture;
        private Rectangle _healthDestination;
        private Rectangle _bosshealthDestination;
        private Rectangle _bossshieldDestination;
        private StorageDevice _storageDevice;
        /// <summary>
        /// Last GameTime passed to Update, kept for callbacks such as restartLostLife that run
        /// without a GameTime argument.
        /// </summary>
        private GameTime _gameTime;
        /// <summary>
        /// Fixed pool sizes; every pooled object is created up front and recycled, so at most this
        /// many of each can be live at once.
        /// </summary>
        private const int MAX_GROUND_EXPLOSION = 25;
        private const int MAX_ARROW = 50;
        private const int MAX_FLASH = 25;
        /// <summary>
        /// Scene lights registered by other objects through addSceneLight/removeSceneLight and
        /// scanned on each getLightValues call.
        /// </summary>
        private List<Light> _light;

        /// <summary>
        /// Light slot 0 in every LightValues result: a constant direction (straight along +Z by
        /// default) and colour, changed only through FlatLightDirection and FlatLightColour.
        /// </summary>
        private Vector3 _flatLight = new Vector3(0f, 0f, 1f);
        private Vector3 _flatLightColour = Color.White.ToVector3();

        /// <summary>
        /// Scratch record for one light candidate; instances are allocated once and reused on every
        /// getLightValues call to avoid per-frame allocation.
        /// </summary>
        private class PossibleLight : IComparable<PossibleLight>
        {
            public Vector2 Direction;
            public float Brightness;
            public Color Color;
            public bool Active;

            /// <summary>
            /// Orders active entries before inactive ones and active entries by descending
            /// brightness; for brightness 0.8 against 0.3 it returns Compare(0.3, 0.8), a negative
            /// value, so 0.8 sorts first. Two inactive entries compare equal.
            /// </summary>
            public int CompareTo(PossibleLight other)
            {
                if (Active)
                {
                    if (other.Active)
                    {
                        return Comparer<float>.Default.Compare(other.Brightness, Brightness);
                    }
                    return -1;
                }
                else
                {
                    if (other.Active)
                    {
                        return 1;
                    }
                    return 0;
                }
            }
        }

        /// <summary>
        /// Filled to MAX_ARROW entries in the constructor; getLightValues writes into them in place
        /// rather than adding or removing.
        /// </summary>
        private List<PossibleLight> _possibleLight;
        private Random _random = new Random();
        private GroundExplosion[] _explosion;
        private List<Arrow> _arrow;
        private List<Flash> _flash;
        /// <summary>
        /// Built once and reused for both reading and writing highscoretable.sav; the extra type
        /// lets it handle the list members of the score record.
        /// </summary>
        private System.Xml.Serialization.XmlSerializer _highscoreSerializer = new System.Xml.Serialization.XmlSerializer(typeof(HighscoreTable.CompleteScoreRecord), new Type[] { typeof(List<HighscoreTable.ScoreRecord>) });
        /// <summary>
        /// Set when the finished game's score is written, and cleared by startGame, so each game
        /// adds at most one entry.
        /// </summary>
        private bool _addedThisGameToTable = false;
        private GameDifficulty _difficulty = GameDifficulty.Easy;
        private State _state = State.WAIT_FOR_START;
        /// <summary>
        /// Menus to return to via choosePreviousMenu; each chooseX that pushes here expects a later
        /// pop to bring the caller back.
        /// </summary>
        private Stack<GameMenu> _previousMenu = new Stack<GameMenu>(2);
        /// <summary>
        /// Menu receiving input and drawn this frame; null while playing.
        /// </summary>
        private GameMenu _currentMenu;
        /// <summary>
        /// Menu queued by a callback; Update promotes it to _currentMenu after the current one is
        /// dismissed.
        /// </summary>
        private GameMenu _nextMenu;
        private Dictionary<State, GameMenu> _menu;
        private bool _useRightStickToMove;
        /// <summary>
        /// Cached presence so a gamer who signs in later is given the same mode and value in
        /// SignedInGamer_SignedIn.
        /// </summary>
        private GamerPresenceMode _currentPresenceMode = GamerPresenceMode.AtMenu;
        private int _currentPresenceValue;

        public Background Background
        {
            get
            {
                return _background;
            }
        }

        public Dragon Dragon
        {
            get
            {
                return _dragon;
            }
        }

        public FlapSettings.GlobalSettings Settings
        {
            get
            {
                return _settings;
            }
        }

        /// <summary>
        /// True when a menu is up, the system guide overlay is visible, or the window is not
        /// active; gameplay HUD drawing and pause detection both key off this.
        /// </summary>
        public bool IsDisplayingMenu()
        {
            return _currentMenu != null || Guide.IsVisible || !IsActive;
        }

        public bool UseRightStickToMove
        {
            get
            {
                return _useRightStickToMove;
            }
        }

        public SpriteBatch SpriteBatch
        {
            get
            {
                return _spriteBatch;
            }
        }

        public SpriteFont MainFont
        {
            get
            {
                return _mainFont;
            }
        }

        /// <summary>
        /// Reads and writes go straight to the SoundManager singleton; setting either volume also
        /// rewrites options.sav.
        /// </summary>
        public float MusicVolume
        {
            get
            {
                return SoundManager.Instance().MusicVolume();
            }
            set
            {
                SoundManager.Instance().MusicVolume(value);
                persistOptions();
            }
        }

        public float SfxVolume
        {
            get
            {
                return SoundManager.Instance().SfxVolume();
            }
            set
            {
                SoundManager.Instance().SfxVolume(value);
                persistOptions();
            }
        }

        public GameDifficulty Difficulty
        {
            get
            {
                return _difficulty;
            }
            set
            {
                _difficulty = value;
            }
        }

        public SpriteFont MenuFont
        {
            get
            {
                return _menuFont;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the container finishes opening, turning the asynchronous
        /// storage API into a synchronous call.
        /// </summary>
        private static StorageContainer OpenContainer(StorageDevice storageDevice, string saveGameName)
        {

            IAsyncResult asyncResult = storageDevice.BeginOpenContainer(saveGameName, null, null);
           
            // Wait for the WaitHandle to become signaled.
            asyncResult.AsyncWaitHandle.WaitOne();
            
            // Get the opened container
            StorageContainer result = storageDevice.EndOpenContainer(asyncResult);
           
            // Close the wait handle.
            asyncResult.AsyncWaitHandle.Close();
            return result;
        }

        /// <summary>
        /// Writes both current volumes to options.sav, replacing any earlier file. Does nothing
        /// until a storage device has been chosen, and any storage or serialization error is
        /// swallowed so a failed save never interrupts play.
        /// </summary>
        private void persistOptions()
        {
            if (_storageDevice != null)
            {
                StorageContainer container = null;
                try
                {
                    // Open Storage Container
                    container = OpenContainer(_storageDevice, "flapxna");
                    using (var stream = container.OpenFile("options.sav", System.IO.FileMode.Create))
                    {
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(OptionsData));
                        OptionsData data;
                        data.MusicVolume = this.MusicVolume;
                        data.SfxVolume = this.SfxVolume;
                        serializer.Serialize(stream, data);
                    }
                    // Disposing and nulling here on success leaves the finally block to dispose
                    // only when an exception skipped this line, so the container is disposed
                    // exactly once.
                    container.Dispose();
                    container = null;
                }
                catch
                {
                }
                finally
                {
                    if (container != null)
                    {
                        container.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The gamer-services component is registered before anything else so Guide and sign-in
        /// APIs are usable from Initialize onward.
        /// </summary>
        public FlapGame()
		{
            Components.Add(new GamerServicesComponent(this));
            _graphics = new GraphicsDeviceManager(this);
			// Requests a 1280x720 back buffer; HUD offsets in LoadContent are measured from that
			// viewport's title-safe area.
			_graphics.PreferredBackBufferWidth = 1280;
            _graphics.PreferredBackBufferHeight = 720;
			Content.RootDirectory = "Content";

            // Candidate lights are pooled at MAX_ARROW entries, all inactive, so getLightValues
            // can sort and reuse them without allocating.
            _light = new List<Light>(MAX_ARROW);
            _possibleLight = new List<PossibleLight>(MAX_ARROW);
            for (int i = 0; i != MAX_ARROW; ++i)
            {
                _possibleLight.Add(new PossibleLight() { Active = false });
            }
        }

        /// <summary>
        /// Stored normalized, since it is handed directly to shaders as light slot 0.
        /// </summary>
        public void FlatLightDirection(Vector3 d)
        {
            _flatLight = d;
            _flatLight.Normalize();
        }
        public void FlatLightColour(Color c)
        {
            _flatLightColour = c.ToVector3();
        }

		/// <summary>
		/// Order matters: settings must load before createDragon reads starting hit points and
		/// mana, and the managers must exist before the menus, background and textures use them.
		/// base.Initialize runs last so the components added here are initialized, and XNA then
		/// calls LoadContent.
		/// </summary>
		protected override void Initialize()
		{
            _spriteBatch = new SpriteBatch(this.GraphicsDevice);

			_settings = Content.Load<FlapSettings.GlobalSettings>("settings/GlobalSettings");

            SoundManager.CreateInstance(this);
            TextureManager.CreateInstance(this);
            EffectManager.CreateInstance(this);

			_position = new Vector2(100, 100);
            _background = new Background(this,1);

            // Sixteen menus are registered, each loaded from its own content asset; the capacity
            // argument only sizes the initial buffer.
            _menu = new Dictionary<State, GameMenu>(4);
            _menu.Add(State.LOST_LIFE, new GameMenu(this,"settings/menus/lost_life"));
            _menu.Add(State.START_LEVEL, new GameMenu(this,"settings/menus/start_level"));
            _menu.Add(State.GAME_OVER, new GameMenu(this,"settings/menus/game_over"));
            _menu.Add(State.WAIT_FOR_START, new GameMenu(this, "settings/menus/wait_for_start_key"));
            _menu.Add(State.MAIN_MENU, new GameMenu(this, "settings/menus/main_menu"));
            _menu.Add(State.INGAME_PAUSE_MENU, new GameMenu(this, "settings/menus/ingame_pause_menu"));
            _menu.Add(State.OPTIONS_MENU, new GameMenu(this, "settings/menus/options_menu"));
            _menu.Add(State.CONTROLS_MENU, new GameMenu(this, "settings/menus/controls_menu"));
            _menu.Add(State.HOW_TO_PLAY_MENU, new GameMenu(this, "settings/menus/how_to_play_menu"));
            _menu.Add(State.HOW_TO_PLAY_SPELLS_MENU, new GameMenu(this, "settings/menus/how_to_play_spells_menu"));
            _menu.Add(State.CHOOSE_START_LEVEL, new GameMenu(this, "settings/menus/choose_start_level_menu"));
            _menu.Add(State.CREDITS_MENU, new GameMenu(this, "settings/menus/credits_menu"));
            _menu.Add(State.EXIT_CONFIRM_MENU, new GameMenu(this, "settings/menus/exit_confirm_menu"));
            _menu.Add(State.CHOOSE_DIFFICULTY_MENU, new GameMenu(this, "settings/menus/choose_difficulty_menu"));
            _menu.Add(State.CANT_BUY_MENU, new GameMenu(this, "settings/menus/cant_buy_menu"));
            _menu.Add(State.INGAME_EXIT_CONFIRM_MENU, new GameMenu(this, "settings/menus/ingame_exit_confirm_menu"));

            _dragonLife = TextureManager.Instance().texture("textures/dragon");

            // A solid white 256x16 texture; Draw tints it and varies the destination width to
            // render the health and shield bars.
            _healthTexture = new Texture2D(_graphics.GraphicsDevice, 256, 16);
            _healthDestination = new Rectangle(0, 0, 256, 16);
            _bosshealthDestination = new Rectangle(0, 0, 256, 16);
            _bossshieldDestination = new Rectangle(0, 0, 256, 16);
            // Every one of the 4096 pixels is set to white, so the nested loop order has no effect
            // on the result.
            Color[] data = new Color[256 * 16];
            int pixel = 0;
            for ( int i = 0; i != 256; ++i )
            {
                for ( int j = 0; j != 16; ++j )
                {
                    data[pixel++] = Color.White;
                }
            }
            _healthTexture.SetData(data);

            // Dragon is added to Components before the background and the pools, and Update walks
            // Components in this order, so the dragon updates first each frame.
            createDragon();
            Components.Add(_dragon);
            Components.Add(_background);
            createExplosions();
            createFlashes();
            createArrows();

            // The game starts on the wait-for-start menu, so IsDisplayingMenu is true and no HUD
            // is drawn until that menu is dismissed.
            _currentMenu = _menu[State.WAIT_FOR_START];

            // Loads level and boss textures up front so they are already cached in TextureManager
            // when a level starts.
            preloadAllLevelTextures();

            base.Initialize();
		}

        /// <summary>
        /// Probes settings/levels/1, 2, 3 and so on, loading each level's texture and its boss's
        /// texture and normal map; the first level number whose settings or boss fail to load ends
        /// the scan.
        /// </summary>
        private void preloadAllLevelTextures()
        {
            int level = 0;
            while (true)
            {
                ++level;
                string levelsettings_filename = string.Format("settings/levels/{0}", level);
                try
                {
                    FlapSettings.LevelSettings levelsettings = Content.Load<FlapSettings.LevelSettings>(levelsettings_filename);
                    TextureManager.Instance().texture(levelsettings.Texture);

                    FlapSettings.BossSettings bossSettings = Content.Load<FlapSettings.BossSettings>(levelsettings.Boss);
                    TextureManager.Instance().texture(bossSettings.Texture);
                    TextureManager.Instance().normalMapTexture(bossSettings.Texture);
                }
                catch
                {
                    // Any failure, including a missing level file, is treated as the end of the
                    // level list.
                    break;
                }
            }
            // Two extra textures are cached regardless of which levels were found.
            TextureManager.Instance().texture("textures/waterfall");
            TextureManager.Instance().texture("textures/windmill_sail");
        }

        /// <summary>
        /// Creates MAX_FLASH flashes, each dead, hidden and disabled so they neither update nor
        /// draw until getFlash hands one out and it is fired.
        /// </summary>
        private void createFlashes()
        {
            _flash = new List<Flash>(MAX_FLASH);
            for (int i = 0; i != MAX_FLASH; i++)
            {
                Flash s = new Flash(this, 10, "textures/flash", new Vector2(0, 0), _spriteBatch);
                s.IsAlive = false;
                s.Visible = false;
                s.Enabled = false;
                _flash.Add(s);
                Components.Add(_flash[i]);
            }
        }
        /// <summary>
        /// Same pooling pattern as the flashes: MAX_ARROW dormant arrows registered as components
        /// and later reused by fireArrow.
        /// </summary>
        private void createArrows()
        {
            _arrow = new List<Arrow>(MAX_ARROW);
            for (int i = 0; i != MAX_ARROW; i++)
            {
                Arrow s = new Arrow(this, 10, "textures/arrow", new Vector2(0, 0), Arrow.GravityAffected.FALLS_TO_EARTH, _spriteBatch);
                s.IsAlive = false;
                s.Visible = false;
                s.Enabled = false;
                _arrow.Add(s);
                Components.Add(_arrow[i]);
            }
        }

        /// <summary>
        /// Same pooling pattern for MAX_GROUND_EXPLOSION ground explosions, kept in a fixed array
        /// and reused by setOffExplosion.
        /// </summary>
        private void createExplosions()
        {
            _explosion = new GroundExplosion[MAX_GROUND_EXPLOSION];
            for (int i = 0; i != MAX_GROUND_EXPLOSION; ++i)
            {
                _explosion[i] = new GroundExplosion(this, 10, "textures/ground_explosion_sheet", new Vector2(0, 0), _spriteBatch);
                _explosion[i].IsAlive = false;
                _explosion[i].Visible = false;
                _explosion[i].Enabled = false;
                Components.Add(_explosion[i]);
            }
        }
		/// <summary>
		/// Fonts come from names in the loaded settings, and the HUD layout is derived from the
		/// title-safe area and measured text widths, so this depends on Initialize having loaded
		/// _settings.
		/// </summary>
		protected override void LoadContent()
		{
            _mainFont = this.Content.Load<SpriteFont>(this._settings.FontToUse);
            _bigFont = this.Content.Load<SpriteFont>(this._settings.BigFontToUse);
            _menuFont = this.Content.Load<SpriteFont>(this._settings.MenuFontToUse);
            _menuCopyrightFont = this.Content.Load<SpriteFont>(this._settings.MenuCopyrightFontToUse);

            // The life icons occupy MaxLives * xSizeLifeSprite pixels from the safe-area left
            // edge, and the health label starts right after them; with 3 lives of 32 pixels it
            // begins 96 pixels in.
            _hpPosition.X = GraphicsDevice.Viewport.TitleSafeArea.Left + 
                _settings.MaxLives * _settings.xSizeLifeSprite;
            _hpPosition.Y = GraphicsDevice.Viewport.TitleSafeArea.Top;
            _hpPositionDrop1.X = _hpPosition.X + 1;
            _hpPositionDrop1.Y = _hpPosition.Y + 1;
            _hpPositionDrop2.X = _hpPosition.X;
            _hpPositionDrop2.Y = _hpPosition.Y + 1;

            Vector2 strSize = _mainFont.MeasureString("Health:");
            // The bar starts 8 pixels after the measured "Health:" text and 2 pixels below the top
            // to line up with the text.
            _healthDestination.X = (int)_hpPosition.X + (int)strSize.X + 8;
            _healthDestination.Y = GraphicsDevice.Viewport.TitleSafeArea.Top + 2;

            // The score sits 130 pixels past the bar's start, which clears the bar because its
            // width is at most 100 pixels when the hit-point ratio is 1.
            _scorePosition.X = _healthDestination.X + 130;
            _scorePosition.Y = GraphicsDevice.Viewport.TitleSafeArea.Top; 
            _scorePositionDrop1.X = _scorePosition.X + 1;
            _scorePositionDrop1.Y = _scorePosition.Y + 1;
            _scorePositionDrop2.X = _scorePosition.X;
            _scorePositionDrop2.Y = _scorePosition.Y + 1;

            // Trial label goes under the score, one text height plus 8 pixels lower.
            _trialModePosition = _scorePosition;
            _trialModePosition.Y += strSize.Y + 8f;
            _trialModePositionDrop1.X = _trialModePosition.X + 1;
            _trialModePositionDrop1.Y = _trialModePosition.Y + 1;

            strSize = _mainFont.MeasureString("Boss:");
            // Boss health is anchored 80 pixels right of the safe-area centre, with its bar 8
            // pixels after the measured "Boss:" label.
            _bosshpPosition.X = GraphicsDevice.Viewport.TitleSafeArea.Center.X+80;
            _bosshpPosition.Y = GraphicsDevice.Viewport.TitleSafeArea.Top;
            _bosshpPositionDrop1.X = _bosshpPosition.X + 1;
            _bosshpPositionDrop1.Y = _bosshpPosition.Y + 1;
            _bosshpPositionDrop2.X = _bosshpPosition.X;
            _bosshpPositionDrop2.Y = _bosshpPosition.Y + 1;

            _bosshealthDestination.X = (int)_bosshpPosition.X + (int)strSize.X + 8;
            _bosshealthDestination.Y = GraphicsDevice.Viewport.TitleSafeArea.Top+2;

            // The shield row sits one label height plus 8 pixels below the boss row, and its bar
            // shares the boss bar's X so the two bars line up.
            _bossshieldPosition.X = _bosshpPosition.X;
            _bossshieldPosition.Y = _bosshpPosition.Y + strSize.Y + 8f;
            _bossshieldPositionDrop1.X = _bossshieldPosition.X + 1;
            _bossshieldPositionDrop1.Y = _bossshieldPosition.Y + 1;
            _bossshieldPositionDrop2.X = _bossshieldPosition.X;
            _bossshieldPositionDrop2.Y = _bossshieldPosition.Y + 1;

            _bossshieldDestination.X = _bosshealthDestination.X;
            _bossshieldDestination.Y = (int)_bossshieldPosition.Y;
		}

		protected override void UnloadContent()
		{
		}

        /// <summary>
        /// Handles pause detection and menu transitions, then updates components itself instead of
        /// calling base.Update.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            // Stored for use by menu callbacks that need the time.
            _gameTime = gameTime;
            GamePadState gpadState = GamePad.GetState(Dragon.Player);
            if ( ! IsDisplayingMenu() )
            {
                // During play, pressing Start, or losing the controller connection anywhere except
                // the wait-for-start screen, opens the pause menu with its selection reset.
                if ((gpadState.Buttons.Start == ButtonState.Pressed) || ((!gpadState.IsConnected) && (_state != State.WAIT_FOR_START)))
                {
                    _currentMenu = _menu[State.INGAME_PAUSE_MENU];
                    _currentMenu.resetSelectedLine();
                }
            }

            // Menus take no input while the guide overlay is visible.
            if (IsDisplayingMenu() && _currentMenu != null && ! Guide.IsVisible)
            {
                _currentMenu.checkForInput(gpadState,gameTime);
                if ( _currentMenu.ShouldDismiss )
                {
                    // The flag is cleared before the callback runs, so a callback that re-queues
                    // this same menu starts it undismissed.
                    _currentMenu.ShouldDismiss = false;
                    _currentMenu.invokeCallback(this);
                    // Cleared after the callback, so a callback that wants another menu must queue
                    // it in _nextMenu; anything it assigned directly to _currentMenu is dropped
                    // here. With no queued menu, play resumes.
                    _currentMenu = null;
                    if ( _nextMenu != null )
                    {
                        _currentMenu = _nextMenu;
                        _currentMenu.ShouldDismiss = false;
                        // Pad state is reset so the button that dismissed the old menu is not read
                        // as input by the new one.
                        _currentMenu.resetPadstate();
                        _nextMenu = null;
                    }
                }
            }
            // As XNA did, a component that an earlier one disabled in this update (a dead actor,
            // or a level's actors when it ends) is skipped; MonoGame's base.Update does not.
            foreach (IGameComponent component in new List<IGameComponent>(Components))
            {
                IUpdateable updateable = component as IUpdateable;
                if (updateable != null && updateable.Enabled)
                {
                    updateable.Update(gameTime);
                }
            }
        }

        /// <summary>
        /// Takes the pad index from the current menu's Player before going to the main menu, so
        /// that pad controls the dragon from then on.
        /// </summary>
        public void goMainMenuSetDragonPlayerIndex()
        {
            this.Dragon.Player = _currentMenu.Player;
            goMainMenu();
        }
        /// <summary>
        /// Queues the main menu, starts looping background music when the game may control the
        /// media player and nothing is playing, then handles sign-in and storage selection.
        /// </summary>
        public void goMainMenu()
        {
            _state = State.MAIN_MENU;
            _nextMenu = _menu[State.MAIN_MENU];
            if (MediaPlayer.GameHasControl)
            {
                if (MediaPlayer.State != MediaState.Playing)
                {
                    Song song = this.Content.Load<Song>("music/war muzik");
                    MediaPlayer.Play(song);
                    MediaPlayer.IsRepeating = true;
                }
            }

            // With nobody signed in, the sign-in guide is requested for one pane; the handler
            // later reads defaults and asks for a storage device. Guide errors, such as it already
            // being visible, are ignored.
            if (Gamer.SignedInGamers.Count == 0)
            {
                // Removed first, so repeated visits while nobody is signed in subscribe it once.
                SignedInGamer.SignedIn -= new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                try
                {
                    Guide.ShowSignIn(1, false);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // Storage selection is requested only once a device is missing and the guide
                    // is free; ShowStorageCallback receives this game as its async state.
                    if (!Guide.IsVisible)
                    {
                        if (_storageDevice == null)
                        {
                            StorageDevice.BeginShowSelector(ShowStorageCallback, this);
                        }
                    }
                }
                catch
                {
                }

                // Adopts the control-stick and difficulty preferences of the gamer on the dragon's
                // pad.
                foreach (var g in Gamer.SignedInGamers)
                {
                    if (g.PlayerIndex == Dragon.Player)
                    {
                        _useRightStickToMove = g.GameDefaults.MoveWithRightThumbStick;
                        _difficulty = g.GameDefaults.GameDifficulty;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the signed-in gamer on the dragon's pad or throws InvalidOperationException when
        /// there is none; every caller wraps it in try/catch.
        /// </summary>
        private SignedInGamer getSignedInGamer()
        {
            foreach (var lg in Gamer.SignedInGamers)
            {
                if (lg.PlayerIndex == Dragon.Player)
                {
                    return lg;
                }
            }
            throw new InvalidOperationException();
        }
        
        /// <summary>
        /// Runs when a gamer signs in after the sign-in guide; it copies their preferences, applies
        /// the cached presence, and starts storage selection.
        /// </summary>
        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            _useRightStickToMove = e.Gamer.GameDefaults.MoveWithRightThumbStick;
            _difficulty = e.Gamer.GameDefaults.GameDifficulty;
            e.Gamer.Presence.PresenceMode = _currentPresenceMode;
            e.Gamer.Presence.PresenceValue = _currentPresenceValue;
            try
            {
                StorageDevice.BeginShowSelector(ShowStorageCallback, this);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Completion callback for the storage selector; it must be static, so the game instance
        /// travels in AsyncState. It records the chosen device, loads saved volumes if options.sav
        /// exists, then loads the high-score table and hands it to the menus.
        /// </summary>
        public static void ShowStorageCallback(IAsyncResult state)
        {
            if ((state == null) || (!state.IsCompleted))
                return;

            FlapGame game = (FlapGame)state.AsyncState;
            game._storageDevice = StorageDevice.EndShowSelector(state);

            // Open a storage container
            StorageContainer container = null;
            try
            {
                // Open Storage Container
                container = OpenContainer(game._storageDevice, "flapxna");
                string fileName = "options.sav";
                // A missing options file leaves the current volumes unchanged.
                if (container.FileExists(fileName))
                {
                    using (System.IO.Stream stream = container.OpenFile(fileName, System.IO.FileMode.Open))
                    {
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(OptionsData));
                        OptionsData data;
                        data = (OptionsData)serializer.Deserialize(stream);
                        // Volumes go directly to SoundManager rather than through the
                        // MusicVolume/SfxVolume setters, which would write options.sav straight
                        // back.
                        SoundManager.Instance().MusicVolume(data.MusicVolume);
                        SoundManager.Instance().SfxVolume(data.SfxVolume);
                    }
                }
                container.Dispose();
                container = null;
            }
            catch
            {
            }
            finally
            {
                if (container != null)
                {
                    container.Dispose();
                }
            }

            // Runs even when the options load failed; highscoreTable returns an empty table when
            // nothing can be read.
            HighscoreTable.CompleteScoreRecord table = game.highscoreTable();
            game.setMenuHighscoreTable(table);
        }

        public void exitGame()
        {
            this.Exit();
        }

        /// <summary>
        /// Abandons the running game: queues the main menu and clears level and dragon state;
        /// _state is not changed here.
        /// </summary>
        public void exitCurrentGame()
        {
            _nextMenu = _menu[State.MAIN_MENU];
            this.Background.cleanupLevel();
            _dragon.cleanup();
        }

        /// <summary>
        /// Prepares a new game and queues the start-level chooser, keeping the current menu for
        /// back navigation. The actual level starts from a startGameLevelN callback.
        /// </summary>
        public void startGame()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.CHOOSE_START_LEVEL];
            _nextMenu.resetSelectedLine();

            // Each arrow's collision handler is run to remove arrows left over from a previous
            // game.
            foreach(Arrow a in _arrow)
            {
                a.doCollision();
            }

            this.Background.cleanupLevel();
            _dragon.startGame(Settings.StartingHitpoints, Settings.StartingMana);
            // Allows the coming game's score to be recorded once at game over.
            _addedThisGameToTable = false;
        }
        /// <summary>
        /// Level-choice callbacks; each starts the background at a fixed level number.
        /// </summary>
        public void startGameLevel1()
        {
            this.Background.startGame(1);
        }
        public void startGameLevel5()
        {
            this.Background.startGame(5);
        }
        public void startGameLevel10()
        {
            this.Background.startGame(10);
        }
        public void startGameLevel15()
        {
            this.Background.startGame(15);
        }
        /// <summary>
        /// The dragon starts on pad one; goMainMenuSetDragonPlayerIndex may later switch it to the
        /// pad used on the start screen.
        /// </summary>
        private void createDragon()
        {
            _dragon = new Dragon(this, 
                _settings.StartingHitpoints,
                _settings.StartingMana,
                "textures/dragon_sheet", 
                new Vector2(100.0f, 100.0f), 
                PlayerIndex.One,
                _spriteBatch);
            _dragon.startGame(Settings.StartingHitpoints, Settings.StartingMana);
        }

		/// <summary>
		/// Draws the HUD or the current menu into one sprite batch, then lets base.Draw draw the
		/// registered components after that batch has ended.
		/// </summary>
		protected override void Draw(GameTime gameTime)
		{
            // Menus get a fixed orange backdrop; during play the background chooses the clear
            // colour.
            GraphicsDevice.Clear(clearColor());

            _spriteBatch.Begin();

            if (!IsDisplayingMenu())
            {
                _spriteBatch.DrawString(_mainFont, "Health:", _hpPositionDrop1, Color.Black);
                _spriteBatch.DrawString(_mainFont, "Health:", _hpPositionDrop2, Color.Black);
                _spriteBatch.DrawString(_mainFont, "Health:", _hpPosition, _scoreColour);
                // The bar width is the hit-point ratio times 100 pixels, and its colour blends
                // from red to green; at a ratio of 0.25 it is 25 pixels wide and mostly red.
                _healthDestination.Width = (int)(Dragon.hitPointRatio() * 100f);
                _spriteBatch.Draw(_healthTexture, _healthDestination,
                    Color.Lerp(Color.Red, Color.Green, Dragon.hitPointRatio()));
                _spriteBatch.DrawString(_mainFont, _dragon.ScoreString, _scorePositionDrop1, Color.Black);
                _spriteBatch.DrawString(_mainFont, _dragon.ScoreString, _scorePositionDrop2, Color.Black);
                _spriteBatch.DrawString(_mainFont, _dragon.ScoreString, _scorePosition, _scoreColour);
                if (_background.IsBossActive())
                {
                    _spriteBatch.DrawString(_mainFont, "Boss:", _bosshpPositionDrop1, Color.Black);
                    _spriteBatch.DrawString(_mainFont, "Boss:", _bosshpPositionDrop2, Color.Black);
                    _spriteBatch.DrawString(_mainFont, "Boss:", _bosshpPosition, _scoreColour);
                    _bosshealthDestination.Width = (int)(_background.Boss.hitPointRatio() * 100f);

                    _spriteBatch.Draw(_healthTexture, _bosshealthDestination,Color.Lerp(Color.Red,Color.Green,_background.Boss.hitPointRatio()));

                    if ( _background.Boss.ShieldRemaining > 0 )
                    {
                        _spriteBatch.DrawString(_mainFont, "Shield:", _bossshieldPositionDrop1, Color.Black);
                        _spriteBatch.DrawString(_mainFont, "Shield:", _bossshieldPositionDrop2, Color.Black);
                        _spriteBatch.DrawString(_mainFont, "Shield:", _bossshieldPosition, _scoreColour);
                        // Shield width uses integer division by 4, so 200 shield points give a
                        // 50-pixel bar and values under 4 give zero width.
                        _bossshieldDestination.Width = _background.Boss.ShieldRemaining / 4;

                        _spriteBatch.Draw(_healthTexture, _bossshieldDestination,Color.DodgerBlue);

                    }
                }
                // One icon per remaining life, each xSizeLifeSprite wide and 16 high, laid left to
                // right from the safe-area corner.
                for (int i = 0; i < Dragon.Lives; i++)
                {
                _spriteBatch.Draw(
                    _dragonLife, 
                    new Rectangle(
                        i * _settings.xSizeLifeSprite + GraphicsDevice.Viewport.TitleSafeArea.Left, 
                        GraphicsDevice.Viewport.TitleSafeArea.Top, 
                        _settings.xSizeLifeSprite, 
                        16), 
                    Color.White);
                }
            }

            if (IsDisplayingMenu() && _currentMenu != null)
            {
                // The menu receives its fill-in values as strings; the lives shown are
                // Dragon.Lives plus one.
                _currentMenu.Draw(_spriteBatch, _menuFont, _menuCopyrightFont, _background.Level.ToString(), (Dragon.Lives + 1).ToString(), Dragon.Score.ToString(),_difficulty.ToString());
            }

            // The trial label is drawn whether or not a menu is showing.
            if (Guide.IsTrialMode)
            {
                _spriteBatch.DrawString(_mainFont, "(Trial Mode)", _trialModePositionDrop1, Color.Black);
                _spriteBatch.DrawString(_mainFont, "(Trial Mode)", _trialModePosition, Color.DarkSeaGreen);
            }

            _spriteBatch.End();

			base.Draw(gameTime);
		}

        public bool IsTrialMode
        {
            get
            {
                return Guide.IsTrialMode;
            }
        }

        private Color clearColor()
        {
            if (IsDisplayingMenu())
            {
                return Color.DarkOrange;
            }
            return _background.clearColor();
        }

        /// <summary>
        /// Only ground collisions make an explosion, placed 16 pixels left and 64 pixels above the
        /// bomb; other collision kinds produce nothing.
        /// </summary>
        internal void setOffExplosion(Bomb bomb, Bomb.CollisionExplosion ce)
        {
            switch (ce)
            {
                case Bomb.CollisionExplosion.GROUND:
                    setOffExplosion(new Vector2(bomb.Position.X - 16, bomb.Position.Y - 64));
                    break;
            }
        }


        /// <summary>
        /// Fires the first idle explosion and plays its sound; when all MAX_GROUND_EXPLOSION are
        /// busy, nothing happens and no sound plays.
        /// </summary>
        internal void setOffExplosion(Vector2 pos)
        {
            foreach (GroundExplosion e in _explosion)
            {
                if (!e.IsAlive)
                {
                    e.fire(pos);
                    SoundManager.Instance().PlaySound("bomb_explode");
                    return;
                }
            }
        }

        /// <summary>
        /// Silently does nothing when every flash in the pool is in use.
        /// </summary>
        internal void setOffFlash(Vector2 position)
        {
            Flash f = getFlash();
            if (f != null)
            {
                f.fire(position);
            }
        }

        /// <summary>
        /// Attaches the named particle emitter at the flash's origin before firing; returns null
        /// when the pool is exhausted, so callers must check.
        /// </summary>
        internal Flash setOffFlash(Vector2 position, string particles)
        {
            Flash f = getFlash();
            if (f != null)
            {
                f.addParticleEmitter(particles, Vector2.Zero);
                f.fire(position);
            }
            return f;
        }

        /// <summary>
        /// Adds the light only when a flash was available.
        /// </summary>
        internal void setOffFlash(Vector2 position, string particles, Light light)
        {
            Flash f = setOffFlash(position, particles);
            if (f != null)
            {
                f.addLight(light);
            }
        }

        /// <summary>
        /// Linear scan returning the first dead flash, or null when all MAX_FLASH are alive.
        /// </summary>
        private Flash getFlash()
        {
            foreach (Flash f in _flash)
            {
                if (!f.IsAlive)
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// Fires the first idle arrow, overwriting the state's speed factor; if all are alive the
        /// shot is dropped.
        /// </summary>
        internal void fireArrow(Vector2 start, Vector2 target, Arrow.ArrowState state)
        {
            foreach (Arrow a in _arrow)
            {
                if (!a.IsAlive)
                {
                    // Next(50) gives 0 to 49, so the factor is (50..99) / 80, between 0.625 and
                    // about 1.24.
                    state.SpeedFactor = (_random.Next(MAX_ARROW) + MAX_ARROW) / 80f;
                    a.fire(start, target, state);
                    break;
                }
            }
        }
        /// <summary>
        /// Without a generator the arrow aims at the dragon's centre; with one it aims at the
        /// screen centre.
        /// </summary>
        internal void fireArrow(Vector2 start, Arrow.ArrowState state)
        {
            Vector2 target;
            if ( state.Generator == null )
            {
                target = fireAt(_dragon.Position, Dragon.SPRITE_WIDTH, Dragon.SPRITE_HEIGHT);
            }
            else
            {
                Viewport vp = GraphicsDevice.Viewport;
                target = new Vector2(vp.Width / 2, vp.Height / 2);
            }
            fireArrow(start, target, state);
        }
        /// <summary>
        /// Uses integer halves, so a 65x33 sprite at (10, 20) targets (42, 36).
        /// </summary>
        internal Vector2 fireAt(Vector2 position, int width, int height)
        {
            return new Vector2(position.X + (width / 2), position.Y + (height / 2));
        }

        /// <summary>
        /// Shows the menu for a game event and sets sound to match: options and lost life pause
        /// current sounds, game over stops them, start level leaves them, and PLAYING_LEVEL does
        /// nothing.
        /// </summary>
        public void displayMenu(State state)
        {
            switch (state)
            {
                case State.START_LEVEL: displayStartLevelMenu(); break;
                case State.OPTIONS_MENU:
                    SoundManager.Instance().PauseAllCurrentSounds();
                    displayOptionsMenu();
                break;
                case State.GAME_OVER:
                    SoundManager.Instance().StopAllCurrentSounds();
                    displayGameOverMenu();
                    break;
                case State.LOST_LIFE:
                    SoundManager.Instance().PauseAllCurrentSounds();
                    displayLostLifeMenu();
                break;
                case State.PLAYING_LEVEL:
                break;
            }
        }

        /// <summary>
        /// Each chooseX below pushes the current menu for back navigation and queues its target
        /// with the selection reset.
        /// </summary>
        public void chooseExitGame()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.EXIT_CONFIRM_MENU];
            _nextMenu.resetSelectedLine();
        }

        public void chooseDifficulty()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.CHOOSE_DIFFICULTY_MENU];
            _nextMenu.resetSelectedLine();
        }

        public void chooseOptions()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.OPTIONS_MENU];
            _nextMenu.resetSelectedLine();
        }

        public void chooseCredits()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.CREDITS_MENU];
            _nextMenu.resetSelectedLine();
        }

        public void chooseHowToPlay()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.HOW_TO_PLAY_MENU];
            _nextMenu.resetSelectedLine();
        }

        public void chooseHowToPlaySpells()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.HOW_TO_PLAY_SPELLS_MENU];
            _nextMenu.resetSelectedLine();
        }

        /// <summary>
        /// Pops the menu saved by the last chooseX push; the stack must not be empty.
        /// </summary>
        public void choosePreviousMenu()
        {
            _nextMenu = _previousMenu.Pop();
        }

        public void chooseControlsMenu()
        {
            _previousMenu.Push(_currentMenu);
            _nextMenu = _menu[State.CONTROLS_MENU];
            _nextMenu.resetSelectedLine();
        }

        /// <summary>
        /// Shows the review guide for the signed-in gamer when possible, ignoring failures, then
        /// queues the main menu with its dismiss flag, selection and pad state reset.
        /// </summary>
        public void chooseReviewGame()
        {
            if (Gamer.SignedInGamers.Count > 0)
            {
                try
                {
                    SignedInGamer g = getSignedInGamer();
                    Guide.ShowPlayerReview(g.PlayerIndex, g);
                }
                catch
                {
                }
            }
            goMainMenu();
            _nextMenu.ShouldDismiss = false;
            _nextMenu.resetSelectedLine();
            _nextMenu.resetPadstate();

        }

        /// <summary>
        /// Queues the in-game exit confirmation directly, without pushing onto _previousMenu.
        /// </summary>
        public void chooseExitCurrentGame()
        {
            this._nextMenu = this._menu[State.INGAME_EXIT_CONFIRM_MENU];
            this._nextMenu.ShouldDismiss = false;
            this._nextMenu.resetSelectedLine();
            this._nextMenu.resetPadstate();
        }

        /// <summary>
        /// With a Live-connected gamer allowed to purchase, opens the marketplace and re-queues the
        /// current menu; otherwise, or on any error, queues the cannot-buy menu with a way back.
        /// With no signed-in gamer, no menu is queued.
        /// </summary>
        public void chooseBuyGame()
        {
            if ( Gamer.SignedInGamers.Count > 0 )
            {
                try
                {
                    SignedInGamer g = getSignedInGamer();
                    if ( g.IsSignedInToLive && g.Privileges.AllowPurchaseContent )
                    {
                        Guide.ShowMarketplace(g.PlayerIndex);
                        _nextMenu = _currentMenu;
                        _nextMenu.ShouldDismiss = false;
                        _nextMenu.resetSelectedLine();
                        _nextMenu.resetPadstate();
                    }
                    else
                    {
                        _previousMenu.Push(_currentMenu);
                        _nextMenu = _menu[State.CANT_BUY_MENU];
                        _nextMenu.ShouldDismiss = false;
                    }
                }
                catch
                {
                    _previousMenu.Push(_currentMenu);
                    _nextMenu = _menu[State.CANT_BUY_MENU];
                    _nextMenu.ShouldDismiss = false;
                }
            }
        }

        /// <summary>
        /// Shows the options menu at once, replacing _currentMenu rather than queuing.
        /// </summary>
        private void displayOptionsMenu()
        {
            _currentMenu = _menu[State.OPTIONS_MENU];
            _currentMenu.ShouldDismiss = false;
            _currentMenu.resetSelectedLine();
        }

        /// <summary>
        /// Replaces the menu immediately unless the start-level chooser is current, as during its
        /// own callback; Update clears _currentMenu after a callback, so in that case the
        /// start-level menu goes through _nextMenu.
        /// </summary>
        private void displayStartLevelMenu()
        {
            if (_currentMenu == _menu[State.CHOOSE_START_LEVEL])
            {
                _nextMenu = _menu[State.START_LEVEL];
                _nextMenu.ShouldDismiss = false;
                _nextMenu.resetSelectedLine();
            }
            else
            {
                _currentMenu = _menu[State.START_LEVEL];
                _currentMenu.ShouldDismiss = false;
                _currentMenu.resetSelectedLine();
            }

            // Arrows and dragon state are cleared in both cases.
            cleanup();
        }

        /// <summary>
        /// The lost-life menu keeps its previous selection line, unlike the others shown here.
        /// </summary>
        private void displayLostLifeMenu()
        {
            _currentMenu = _menu[State.LOST_LIFE];
            _currentMenu.ShouldDismiss = false;
            cleanup();
        }

        /// <summary>
        /// Shared by start-level, lost-life and game-over handling: removes live arrows, then
        /// resets the dragon.
        /// </summary>
        private void cleanup()
        {
            destroyArrows();
            _dragon.cleanup();
        }

        /// <summary>
        /// Cleans up, marks presence as game over, records the score if allowed, then shows the
        /// game-over menu.
        /// </summary>
        private void displayGameOverMenu()
        {
            cleanup();
            _currentPresenceMode = GamerPresenceMode.GameOver;
            _currentPresenceValue = 0;
            assignValuesToSignedInGamer();
            // Runs before the menu is shown, so the menu receives the updated table.
            checkAndAddScoreToTable();
            _currentMenu = _menu[State.GAME_OVER];
            _currentMenu.ShouldDismiss = false;
            _currentMenu.resetSelectedLine();
        }
        private void destroyArrows()
        {
            foreach (Arrow a in _arrow)
            {
                a.doCollision();
            }
        }

        /// <summary>
        /// Resumes the sounds paused by the lost-life menu, refills hit points, places the dragon
        /// at (300, 300) and reactivates each of its power-ups for 4 seconds from the stored frame
        /// time.
        /// </summary>
        public void restartLostLife()
        {
            SoundManager.Instance().ResumeAllCurrentSounds();
            _dragon.HitPoints = Settings.StartingHitpoints;
            _dragon.Position = new Vector2(300, 300);
            _dragon.IsAlive = true;
            for (int i = 0; i != _dragon.nPowerups(); i++)
            {
                _dragon.powerup(i).activate(_gameTime,TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// Puts the dragon at (300, 300) and adds the configured level bonus to its hit points.
        /// </summary>
        public void startLevel()
        {
            _dragon.Position = new Vector2(300, 300);
            _dragon.addHitPoints(Settings.RegainLevelHitPoints);
        }

        /// <summary>
        /// Caches the level number as presence so a later sign-in also receives it.
        /// </summary>
        internal void SetGamerPresenceLevel(int level)
        {
            _currentPresenceMode = GamerPresenceMode.LevelNumber;
            _currentPresenceValue = level;
            assignValuesToSignedInGamer();
        }

        /// <summary>
        /// Pushes the cached presence to the gamer on the dragon's pad; without one, nothing
        /// changes.
        /// </summary>
        private void assignValuesToSignedInGamer()
        {
            if (Gamer.SignedInGamers.Count > 0)
            {
                try
                {
                    SignedInGamer g = getSignedInGamer();

                    g.Presence.PresenceMode = _currentPresenceMode;
                    g.Presence.PresenceValue = _currentPresenceValue;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads highscoretable.sav from the storage container and returns it.
        /// </summary>
        internal HighscoreTable.CompleteScoreRecord highscoreTable()
        {
            // This empty table, with list capacities 10, 4 and 4, is returned when no device is
            // chosen, the file is absent, or reading fails.
            HighscoreTable.CompleteScoreRecord result = new HighscoreTable.CompleteScoreRecord();
            result._scoreLine = new List<HighscoreTable.ScoreRecord>(10);
            result._playerLevelEntry = new List<HighscoreTable.ScoreRecord>(4);
            result._playerScoreEntry = new List<HighscoreTable.ScoreRecord>(4);
            if (_storageDevice != null)
            {
                StorageContainer container = null;
                try
                {
                    // Open Storage Container
                    container = OpenContainer(_storageDevice, "flapxna");
                    string fileName = "highscoretable.sav";
                    if (container.FileExists(fileName))
                    {
                        using (System.IO.Stream stream = container.OpenFile(fileName, System.IO.FileMode.Open))
                        {
                            result = (HighscoreTable.CompleteScoreRecord)_highscoreSerializer.Deserialize(stream);
                        }
                    }
                    container.Dispose();
                    container = null;
                }
                catch
                {
                }
                finally
                {
                    if (container != null)
                    {
                        container.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Falls back to "Player 1" when no gamer is signed in on the dragon's pad.
        /// </summary>
        public string gamerTag()
        {
            string result = "Player 1";
            try
            {
                result = getSignedInGamer().Gamertag;
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Reloads the table, inserts this game's score once, writes it back, and refreshes the
        /// menus.
        /// </summary>
        private void checkAndAddScoreToTable()
        {
            HighscoreTable.CompleteScoreRecord table = highscoreTable();
            // Needs a storage device and a signed-in gamer, and skips games already recorded.
            if (_storageDevice != null && Gamer.SignedInGamers.Count > 0 && ! _addedThisGameToTable)
            {
                _addedThisGameToTable = true;
                HighscoreTable.ScoreRecord s = new HighscoreTable.ScoreRecord();
                s.Score = Dragon.Score;
                // Kept as the name if the gamertag lookup throws.
                s.Name = "Player 1";
                s.Level = _background.Level;
                try
                {
                    s.Name = getSignedInGamer().Gamertag;
                }
                catch
                {
                }
                // AddSortTrim is given the new record; placement and length limits are decided by
                // HighscoreTable.
                table.AddSortTrim(s);

                StorageContainer container = null;
                try
                {
                    // Open Storage Container
                    container = OpenContainer(_storageDevice, "flapxna");

                    string fileName = "highscoretable.sav";
                    // FileMode.Create replaces the whole file with the updated table; write errors
                    // are swallowed.
                    using (System.IO.Stream stream = container.OpenFile(fileName, System.IO.FileMode.Create))
                    {
                        _highscoreSerializer.Serialize(stream, table);
                    }
                    container.Dispose();
                    container = null;
                }
                catch
                {
                }
                finally
                {
                    if (container != null)
                    {
                        container.Dispose();
                    }
                }

                setMenuHighscoreTable(table);
            }
        }

        /// <summary>
        /// Gives the table to the eight menus registered here; other menus are left untouched.
        /// </summary>
        private void setMenuHighscoreTable(HighscoreTable.CompleteScoreRecord table)
        {
            _menu[State.GAME_OVER].highscoreTable(table);
            _menu[State.INGAME_PAUSE_MENU].highscoreTable(table);
            _menu[State.LOST_LIFE].highscoreTable(table);
            _menu[State.MAIN_MENU].highscoreTable(table);
            _menu[State.OPTIONS_MENU].highscoreTable(table);
            _menu[State.START_LEVEL].highscoreTable(table);
            _menu[State.WAIT_FOR_START].highscoreTable(table);
            _menu[State.CHOOSE_START_LEVEL].highscoreTable(table);
        }

        /// <summary>
        /// One shared generator so every caller draws from the same sequence.
        /// </summary>
        internal Random random()
        {
            return _random;
        }

        internal void addSceneLight(Light light)
        {
            _light.Add(light);
        }

        internal void removeSceneLight(Light light)
        {
            _light.Remove(light);
        }

        /// <summary>
        /// Fills rc for a sprite at Position with the SourceRectangle's size: slot 0 is the flat
        /// light, slots 1 and 2 are the two brightest scene lights that willLight reports as
        /// reaching the sprite. Unfilled slots keep zero vectors for direction and colour.
        /// </summary>
        internal void getLightValues(Vector2 Position, Rectangle SourceRectangle, ref LightValues rc)
        {
            // Every candidate is marked inactive first, so entries left from the previous call are
            // ignored.
            foreach (PossibleLight p in _possibleLight)
            {
                p.Active = false;
            }
            int which = 0;
            foreach (Light l in _light)
            {
                Vector2 pos = Vector2.Zero;
                float factor = 0.0f;
                // willLight returns through its refs the light's 2D direction and a brightness
                // factor for this rectangle.
                if (l.willLight(new Rectangle((int)Position.X, (int)Position.Y, SourceRectangle.Width, SourceRectangle.Height),ref pos, ref factor))
                {
                    _possibleLight[which].Active = true;
                    _possibleLight[which].Color = l.LightColour;
                    _possibleLight[which].Brightness = factor;
                    _possibleLight[which].Direction = pos;
                    ++which;
                }
            }
            // After sorting, active entries come first in descending brightness, so indices 0 and
            // 1 are the two strongest.
            _possibleLight.Sort();

            Vector3 cp = Vector3.Zero;
            Vector3 cn = Vector3.Zero;
            Vector3 cpc = Vector3.Zero;
            Vector3 cnc = Vector3.Zero;
            // The 2D direction gets a Z of 1 before normalizing; a direction of (3, 4) becomes (3,
            // 4, 1) divided by the square root of 26.
            if (_possibleLight[0].Active)
            {
                cp.X = _possibleLight[0].Direction.X;
                cp.Y = _possibleLight[0].Direction.Y;
                cp.Z = 1f;
                cp.Normalize();
                cpc = _possibleLight[0].Color.ToVector3();
            }
            if (_possibleLight[1].Active)
            {
                cn.X = _possibleLight[1].Direction.X;
                cn.Y = _possibleLight[1].Direction.Y;
                cn.Z = 1f;
                cn.Normalize();
                cnc = _possibleLight[1].Color.ToVector3();
            }

            rc.Direction[0] = _flatLight;
            rc.Direction[1] = cp;
            rc.Direction[2] = cn;

            rc.Colour[0] = _flatLightColour;
            rc.Colour[1] = cpc;
            rc.Colour[2] = cnc;
        }
	}
}
