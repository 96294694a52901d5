/*
 * Runs the scrolling level for the game. It loads a level's settings, builds a per-column terrain
 * height map from the level texture, lays out buildings from the level's character string, and
 * spawns knights, sheep, gryphons, snakes, bosses, mana sprites and pickup text. Each Update
 * counts down a queued level end, disposes actors queued for removal and advances mana and pickup
 * sprites. It then advances the terrain offset _sourceX and the hill backdrop while scrolling is
 * active. Other actors call back into Height, the constrain methods and hasCollided, which turn a
 * screen X into a terrain column by adding _sourceX. startGame and endLevel run level, then
 * createBuildings, then show the start-level menu, and endLevel runs cleanupLevel first so the old
 * actors leave the component list.
 */
#region HEADERS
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

using System.Reflection;
#endregion

namespace Flap
{
    /*! handles all of the background objects */
	public class Background : DrawableGameComponent,IDisposable
	{
        /// <summary>
        /// Pairs a building sprite with the normal map fetched under the same texture name, so
        /// chooseBuildingTexture can return both from one random or level-based choice.
        /// </summary>
        public struct BuildingTexture
        {
            public Texture2D Texture;
            public Texture2D NormalMap;
        }
        private string _textureName;
        private Texture2D _texture;
        private Texture2D _hills;
        private Texture2D _knightSheet;
        private Texture2D _sheepSheet;
        private Texture2D _footKnightTexture;
        private Texture2D _ballistaKnightTexture;
        private Texture2D _ballistaLauncherTexture;
        private Texture2D _gryphonSheet;
        private Texture2D _manaSpriteTexture;
        private Texture2D _manaHealthSpriteTexture;
        private SpriteBatch _spriteBatch;
        /// <summary>
        /// _dest and _dest2 are the two 512-pixel-high terrain strips placed end to end on screen;
        /// _source and _source2 cut the first and second 512-row halves of the terrain texture.
        /// </summary>
        private Microsoft.Xna.Framework.Rectangle _dest,_dest2;
        private Microsoft.Xna.Framework.Rectangle _source,_source2;
        /// <summary>
        /// Scroll distance in pixels, kept fractional so slow speeds still accumulate; adding it to
        /// a screen X gives the terrain column that Height expects.
        /// </summary>
        private double _sourceX;
        /// <summary>
        /// _hillsSource is a viewport-wide window into the hill texture that slides right as time
        /// passes; _hillsDest sits directly above the terrain rectangle.
        /// </summary>
        private Microsoft.Xna.Framework.Rectangle  _hillsDest;
        private Microsoft.Xna.Framework.Rectangle _hillsSource;
        private int _level;
        /// <summary>
        /// Recomputed each Update: false while the dragon is dead, a boss exists or a level end is
        /// queued. CurrentBuildingScrollSpeed returns zero while it is false.
        /// </summary>
        private bool _scrollingActive = true;
        /// <summary>
        /// Live actors, one list per kind. Each has a matching ToRemove list that the queueRemove
        /// methods fill and the removeDead methods empty, so a removal requested mid-frame is
        /// applied at the start of the next Update rather than during an iteration.
        /// </summary>
        private List<Building> _building;
        private List<Knight> _knight;
        private List<Knight> _knightToRemove;
        private List<Building> _buildingToRemove;
        private List<Gryphon> _gryphon;
        private List<Gryphon> _gryphonToRemove;
        private List<ManaSprite> _manaSprite;
        private List<ManaSprite> _manaSpriteToRemove;
        private List<OnScreenPickup> _onScreenPickupSprite;
        private List<OnScreenPickup> _onScreenPickupSpriteToRemove;
        private List<Boss> _boss;
        private List<Boss> _bossToRemove;
        private List<Snake> _snake;
        private List<Snake> _snakeToRemove;
        /// <summary>
        /// Ground depth in pixels from the top of the terrain strip. Entries for the texture's top
        /// half come first, then entries for its bottom half, with one entry per column in which an
        /// opaque pixel was found.
        /// </summary>
        private List<int> _heightMap;
        /// <summary>
        /// Multipliers applied in turn to the horizontal scroll speed; see
        /// CurrentBuildingScrollSpeed.
        /// </summary>
        private List<ISpeedModifier> _speedModifier;
        private SpriteFont _onScreenPickupSpriteFont;
        private FlapGame _engine;
        private Random _random = new Random();
        /// <summary>
        /// X is negative so that content moves left; it is set from the level's xPixelsPerSecond in
        /// createBuildings.
        /// </summary>
        private Vector2 _currentBuildingScrollSpeed;
        /// <summary>
        /// X just past the last building or gap laid out by addBuildings.
        /// </summary>
        private int _maxX;
        /// <summary>
        /// Seconds accumulated since the hill window last moved; Update turns whole seconds into
        /// whole pixels of hill shift.
        /// </summary>
        private double _elapsedTimeSinceHillsMoved;
        /// <summary>
        /// Maps each character of a level's Buildings string to its settings. It is filled in
        /// Initialize, with '0' mapped to a default-constructed entry.
        /// </summary>
        private Dictionary<char, FlapSettings.BuildingSettings> _buildingDefinition;
        private FlapSettings.KnightSettings _knightSettings;
        private FlapSettings.KnightSettings _sheepSettings;
        private FlapSettings.KnightSettings _gryphonSettings;
        private FlapSettings.KnightSettings _gryphonCaptainSettings;
        private FlapSettings.KnightSettings _gryphonLordSettings;
        private FlapSettings.KnightSettings _gryphonCloudSettings;
        /// <summary>
        /// Set by queueEndLevel. While it is true, scrolling stops and Update counts
        /// _framesUntilEndLevel down before calling endLevel.
        /// </summary>
        private bool _endLevelRequired;
        private int _framesUntilEndLevel;
        /// <summary>
        /// Groups the buildings laid out between startBonusLifeSection and endBonusLifeSection.
        /// When beenDestroyed empties the group, the owning Background grants a life through
        /// bonusSectionComplete; remove drops a building without working toward that reward.
        /// </summary>
        public class BonusSection
        {
            List<Building> _building;
            Background _background;
            public BonusSection(Background bg)
            {
                _building = new List<Building>(10);
                _background = bg;
            }
            public void remove(Building b)
            {
                _building.Remove(b);
            }
            public void beenDestroyed(Building b)
            {
                _building.Remove(b);
                if (_building.Count == 0)
                {
                    _background.bonusSectionComplete(this);
                }
            }
            public void add(Building b)
            {
                _building.Add(b);
            }
        }
        /// <summary>
        /// One BonusSection per bonus run in the current layout. _bonusSectionIndex points at the
        /// section being filled and moves on at endBonusLifeSection.
        /// </summary>
        List<BonusSection> _bonusSection;
        private bool _inBonusSection;
        int _bonusSectionIndex;
        FlapSettings.BossSettings _levelBossSettings;
        /// <summary>
        /// Pixel colours of the boss texture, read in level(); they are handed to the Boss in
        /// createBoss and the field is then cleared.
        /// </summary>
        Microsoft.Xna.Framework.Color[] _bossCollisionData;
        /// <summary>
        /// Height of the 'G' building texture, used to start gryphons at roof height above the
        /// ground.
        /// </summary>
        private int _gryphonNestOffset;
        public FlapSettings.KnightSettings KnightSettings
        {
            get { return _knightSettings; }
        }
        public FlapSettings.KnightSettings SheepSettings
        {
            get { return _sheepSettings; }
        }
        public FlapSettings.KnightSettings GryphonSettings
        {
            get { return _gryphonSettings; }
        }
        public bool ScrollingActive
        {
            get { return _scrollingActive; }
        }
        public bool IsBossActive()
        {
            return _boss.Count > 0;
        }
        /// <summary>
        /// Only valid when IsBossActive is true; with an empty list the List indexer throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Boss Boss
        {
            get { return _boss[0]; }
        }
        /// <summary>
        /// Returns the screen Y of the ground at terrain column x. Example: with a 720-pixel
        /// viewport the strip top is 208, so a column whose first opaque pixel is at row 300 gives
        /// 508. A column outside the map gives the strip's bottom, 720.
        /// </summary>
        public int Height(int x)
        {
            if (x < 0 || x >= _heightMap.Count)
            {
                return _dest.Bottom;
            }
            return _dest.Top + _heightMap[x];
        }
        public Microsoft.Xna.Framework.Rectangle Source
        {
            get { return _source; }
        }
        public int Level
        {
            get { return _level;}
        }
        FlapSettings.LevelSettings _levelSettings;
        /// <summary>
        /// Loads the settings for level newlevel and rebuilds everything derived from them:
        /// lighting, terrain texture, boss data, terrain rectangles and the height map. It creates
        /// no buildings, so callers follow it with createBuildings.
        /// </summary>
        public void  level(int newlevel)
        {
            // ready waste collection to prevent lag
            GC.Collect();

            // cannot use GC.WaitForPendingFinalizers()
            // this is the cause of the lag
            _level = newlevel;
            _bonusSectionIndex = 0;
            string levelSettings = string.Format("settings/levels/{0}", _level);
            // Any failure to load the numbered settings falls back to level 26; if that load also
            // fails, the exception propagates to the caller.
            try
            {
                _levelSettings = _engine.Content.Load<FlapSettings.LevelSettings>(levelSettings);
            }
            catch
            {
                // the level id may extend beyond the set of levels
                levelSettings = string.Format("settings/levels/{0}", 26);
                _levelSettings = _engine.Content.Load<FlapSettings.LevelSettings>(levelSettings);
            }
            _engine.FlatLightColour(_levelSettings.LightColour);
            _engine.FlatLightDirection(_levelSettings.LightDirection);
            _texture = TextureManager.Instance().texture(_levelSettings.Texture);
            _textureName = _levelSettings.Texture;
            string boss = _levelSettings.Boss;
            // An empty Boss name means the level has no boss, and createBoss then queues the level
            // end instead.
            if (boss.Length > 0)
            {
                _levelBossSettings = _engine.Content.Load<FlapSettings.BossSettings>(boss);
                Texture2D bossTexture = TextureManager.Instance().texture(_levelBossSettings.Texture);
                TextureManager.Instance().normalMapTexture(_levelBossSettings.Texture);// is there one?
                // Reads back the whole boss texture as one Color per pixel, row-major, for the
                // Boss constructor.
                _bossCollisionData = new Microsoft.Xna.Framework.Color[bossTexture.Width * bossTexture.Height];
                bossTexture.GetData(_bossCollisionData);
            }
            else
            {
                _levelBossSettings = null;
            }
            // Two 4096x512 strips with their bottoms on the viewport's bottom edge. _dest2 starts
            // where _dest ends, and Update keeps it attached to _dest.Right as _dest.X changes.
            _dest = new Microsoft.Xna.Framework.Rectangle(
                0,
                _engine.GraphicsDevice.Viewport.Height - 512,
                4096,
                512);
            _dest2 = new Microsoft.Xna.Framework.Rectangle(
                4096,
                _engine.GraphicsDevice.Viewport.Height - 512,
                4096,
                512);
            // _source takes texture rows 0 to 511 and _source2 rows 512 to 1023, so the terrain
            // texture stores the level as two stacked halves that are drawn side by side.
            _source = new Microsoft.Xna.Framework.Rectangle(
                0, 0,
                4096,
                512);
            _source2 = new Microsoft.Xna.Framework.Rectangle(
                0, 512,
                4096,
                512);
            // Restarts scrolling at the left edge of the new terrain.
            _sourceX = 0;
 
            //
            // build the height map
            _heightMap = new List<int>(_texture.Width*2);


            Microsoft.Xna.Framework.Color[] textureData = new Microsoft.Xna.Framework.Color[_texture.Width * _texture.Height];
            _texture.GetData<Microsoft.Xna.Framework.Color>(textureData);
            // For each column, the first row with nonzero alpha in the top half is the ground
            // depth. A column with no opaque pixel in that half adds no entry.
            for (int x = 0; x != _texture.Width; x++)
            {
                for (int y = 0; y != 512; y++)
                {
                    if (textureData[y * _texture.Width + x].A > 0)
                    {
                        _heightMap.Add(y);
                        break;
                    }
                }
            }
            // Same scan for the bottom half, read from row 512 onward. It is appended after the
            // top half, so index texture width + x is column x of the second strip.
            for (int x = 0; x != _texture.Width; x++)
            {
                for (int y = 0; y != 512; y++)
                {
                    if (textureData[(y + 512) * _texture.Width + x].A > 0)
                    {
                        _heightMap.Add(y);
                        break;
                    }
                }
            }
            // Reports the level to the engine's presence call and, once the dragon exists, passes
            // the level to its setAvailablePowerup.
            _engine.SetGamerPresenceLevel(_level);
            if (_engine.Dragon != null)
            {
                _engine.Dragon.setAvailablePowerup(_level);
            }
            GC.Collect();
        }
        /// <summary>
        /// Sets the scroll speed from the level settings and lays out the level's building string;
        /// call it after level().
        /// </summary>
        private void createBuildings()
        {
            _currentBuildingScrollSpeed = new Vector2(-_levelSettings.xPixelsPerSecond, 0);
            addBuildings(_levelSettings.Buildings);
        }
        /// <summary>
        /// Walks the level string left to right, one character per slot, advancing x in terrain
        /// pixels. A slot with a texture places a building of that texture's width, and an
        /// empty-texture slot leaves a 128-pixel gap. An unknown character throws
        /// KeyNotFoundException from the dictionary lookup. The bonus section list and index
        /// restart here for each layout.
        /// </summary>
        private void addBuildings(string lev)
        {
            int x = 0;
            // Ground Y of the last building, reused to stand sheep in a following gap; it starts
            // at the top of the terrain strip.
            int priorY = _dest.Y;
            _bonusSection = new List<BonusSection>(2);
            _bonusSectionIndex = 0;
            foreach (char c in lev)
            {
                FlapSettings.BuildingSettings bs = _buildingDefinition[c];
                if (bs.Texture.Length > 0)
                {
                    BuildingTexture bt = chooseBuildingTexture(bs);
                    Texture2D buildingTexture = bt.Texture;
                    Texture2D normalMap = bt.NormalMap;
                    // Larger Y is lower on screen, so the building rests on the lower of the two
                    // ground points under its edges. Example: Height(x)=500 and
                    // Height(x+width)=520 with a 200-pixel texture and SpriteOffset 0 give a top
                    // at 320.
                    priorY = (int)MathHelper.Max(Height(x), Height(x + buildingTexture.Width));
                    Building b = new Building(_engine, buildingTexture, normalMap, new Vector2(x, priorY - buildingTexture.Height + bs.SpriteOffset), _spriteBatch, bs);
                    b.ManaValue = bs.ManaPoints;
                    foreach (FlapSettings.BuildingSettings.ArrowPortSettings port in bs.ArrowPorts)
                    {
                        b.addArrowPort(port);
                    }
                    if (bs.ParticleEmitter.Length > 0)
                    {
                        b.addParticleEmitter(bs.ParticleEmitter, bs.ParticleEmitterOrigin);
                    }
                    foreach (FlapSettings.BuildingSettings.FootKnightSettings fks in bs.FootKnight)
                    {
                        // Foot knight offsets are relative to the building, and a knight is only
                        // created when the current level lies in the settings' inclusive range.
                        if( _level >= fks.minLevelToCreateKnight && 
                          _level <= fks.maxLevelToCreateKnight )
                        {
                            createFootKnight(fks.Position + b.Position, b, knightMobile(fks.Mobile));
                        }
                    }
                    // The named public method of this class is looked up now and stored on the
                    // building to be invoked later; GetMethod returns null when no public method
                    // has that name.
                    if (bs.OnBecomeVisible.Length > 0)
                    {
                        Type t = this.GetType();
                        MethodInfo mi = t.GetMethod(bs.OnBecomeVisible);
                        b.OnBecomeVisibleMethod = mi;
                    }
                    // OnCreate names a public method of this class that takes one argument, such
                    // as createWindmillSails or startBonusLifeSection, and it is invoked at once
                    // with the building. It runs before the bonus check below, so a building that
                    // starts a bonus section belongs to it, while the building that ends one does
                    // not.
                    if (bs.OnCreate.Length > 0)
                    {
                        MethodInfo mi = this.GetType().GetMethod(bs.OnCreate);
                        mi.Invoke(this, new object[] { b });

                    }

                    _engine.Components.Add(b);
                    _building.Add(b);
                    if (_inBonusSection)
                    {
                        // Links section and building both ways so the building's destruction can
                        // be reported to its section; the two twinkle emitters mark it as a bonus
                        // building.
                        _bonusSection[_bonusSectionIndex].add(b);
                        b.inBonusSection(_bonusSection[_bonusSectionIndex]);
                        b.addParticleEmitter("settings/twinkle_particles", Vector2.Zero,b.SourceRectangle);
                        b.addParticleEmitter("settings/twinkle_particles", Vector2.Zero, b.SourceRectangle);

                    }
                    // Volcano levels get no sheep; otherwise a uniform draw in [0,1) below
                    // ChanceOfSheep adds one. The building's top-left corner is its foot point, so
                    // createSheepKnight stands it on the roof line, centred on the building's left
                    // edge.
                    if (!_levelSettings.IsVolcanoLevel && 
                        bs.ChanceOfSheep > 0f &&
                        (float)_random.NextDouble() < bs.ChanceOfSheep )
                    {
                        createSheepKnight(b.Position, null);
                    }
                    x += buildingTexture.Width;
                }
                else
                {
                    // Gaps past the first 640 pixels get a sheep 64 pixels in, standing at the
                    // previous building's ground level.
                    if (!_levelSettings.IsVolcanoLevel && x > 640)
                    {
                        createSheepKnight(new Vector2(x + 64, priorY), null);
                    }
                    x += 128;
                }
                _maxX = x;
            }
        }

        /// <summary>
        /// Starts from the base texture; when optional textures exist it picks uniformly among the
        /// base and the options. Example: with 2 options, Next(3) yields 0 or 1 for an option and 2
        /// for the base, one chance in three each. Any level range containing the current level
        /// then overrides the pick, and when several match, the last one listed wins.
        /// </summary>
        private BuildingTexture chooseBuildingTexture(FlapSettings.BuildingSettings bs)
        {
            BuildingTexture result = new BuildingTexture();
            Texture2D buildingTexture = TextureManager.Instance().texture(bs.Texture);
            result.NormalMap = TextureManager.Instance().normalMapTexture(bs.Texture);
            if (bs.OptionalTextures.Count > 0)
            {
                int optionIndex = _random.Next(bs.OptionalTextures.Count + 1);
                if (optionIndex < bs.OptionalTextures.Count)
                {
                    buildingTexture = TextureManager.Instance().texture(bs.OptionalTextures[optionIndex]);
                    result.NormalMap = TextureManager.Instance().normalMapTexture(bs.OptionalTextures[optionIndex]);
                }
            }
            if (bs.LevelSettings.Count > 0)
            {
                foreach (FlapSettings.BuildingSettings.LevelRangeSettings lrs in bs.LevelSettings)
                {
                    if (_level >= lrs.MinApplyLevel && _level <= lrs.MaxApplyLevel)
                    {
                        buildingTexture = TextureManager.Instance().texture(lrs.Texture);
                        result.NormalMap = TextureManager.Instance().normalMapTexture(lrs.Texture);
                    }
                }
            }
            result.Texture = buildingTexture;
            return result;
        }
        /// <summary>
        /// level() runs here before the actor lists below are created. Initialize later replaces
        /// the terrain texture and rectangles that call set, and startGame sets them again.
        /// </summary>
        public Background(FlapGame game,int levelNumber)
            : base(game)
        {
            _engine = game;
            this.DrawOrder = 1;
            level(levelNumber);
            _knight = new List<Knight>(10);
            _knightToRemove = new List<Knight>(10);
            _gryphon = new List<Gryphon>(10);
            _gryphonToRemove = new List<Gryphon>(10);
            _boss = new List<Boss>(10);
            _bossToRemove = new List<Boss>(10);
            _snake = new List<Snake>(10);
            _snakeToRemove = new List<Snake>(10);
            _buildingToRemove = new List<Building>(10);
            _building = new List<Building>(100);
            _manaSprite = new List<ManaSprite>(10);
            _manaSpriteToRemove = new List<ManaSprite>(10);
            _onScreenPickupSprite = new List<OnScreenPickup>(10);
            _onScreenPickupSpriteToRemove = new List<OnScreenPickup>(10);
            _speedModifier = new List<ISpeedModifier>(3);
        }

        /// <summary>
        /// Loads the shared textures, font and actor settings once, registers the building letters,
        /// and sets viewport-sized terrain and hill rectangles.
        /// </summary>
        public override void Initialize()
        {
            _hills = TextureManager.Instance().texture("textures/hill_background");
            _texture = TextureManager.Instance().texture("textures/grass");
            _manaSpriteTexture = TextureManager.Instance().texture("textures/flar2_ba");
            _manaHealthSpriteTexture = TextureManager.Instance().texture("textures/healthsprite");
            _onScreenPickupSpriteFont = Game.Content.Load<SpriteFont>("fonts/Kootenay");

            _knightSettings = Game.Content.Load<FlapSettings.KnightSettings>("settings/knight");
            _sheepSettings = Game.Content.Load<FlapSettings.KnightSettings>("settings/sheep");
            _gryphonSettings = Game.Content.Load<FlapSettings.KnightSettings>("settings/gryphon");
            _gryphonCaptainSettings = Game.Content.Load<FlapSettings.KnightSettings>("settings/gryphon_captain");
            _gryphonLordSettings = Game.Content.Load<FlapSettings.KnightSettings>("settings/gryphon_lord");
            _gryphonCloudSettings = Game.Content.Load<FlapSettings.KnightSettings>("settings/gryphon_cloud");
            // just make the asset management a bit more tidy
            _knightSheet = TextureManager.Instance().texture(_knightSettings.Texture);
            _sheepSheet = TextureManager.Instance().texture(_sheepSettings.Texture);
            _footKnightTexture = TextureManager.Instance().texture(_knightSettings.FootKnightTexture);
            _ballistaKnightTexture = TextureManager.Instance().texture(_knightSettings.BallistaKnightTexture);
            _ballistaLauncherTexture = TextureManager.Instance().texture(_knightSettings.BallistaLauncherTexture);
            _gryphonSheet = TextureManager.Instance().texture(_gryphonSettings.Texture);
            TextureManager.Instance().normalMapTexture(_gryphonSettings.Texture);
            _buildingDefinition = new Dictionary<char, FlapSettings.BuildingSettings>(10);
            _buildingDefinition.Add('H', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/H"));
            _buildingDefinition.Add('T', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/T"));
            _buildingDefinition.Add('W', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/W"));
            _buildingDefinition.Add('Y', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/Y"));
            _buildingDefinition.Add('K', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/K"));
            _buildingDefinition.Add('A', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/A"));
            _buildingDefinition.Add('R', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/R"));
            _buildingDefinition.Add('S', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/S"));
            _buildingDefinition.Add('Z', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/Z"));
            _buildingDefinition.Add('P', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/P"));
            _buildingDefinition.Add('Q', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/Q"));
            _buildingDefinition.Add('G', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/G"));
            _buildingDefinition.Add('J', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/J"));
            _buildingDefinition.Add('V', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/V"));
            _buildingDefinition.Add('U', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/U"));
            _buildingDefinition.Add('B', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/B"));
            _buildingDefinition.Add('1', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/1"));
            _buildingDefinition.Add('2', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/2"));
            _buildingDefinition.Add('C', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/C"));
            _buildingDefinition.Add('D', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/D"));
            _buildingDefinition.Add('E', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/E"));
            _buildingDefinition.Add('L', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/L"));
            _buildingDefinition.Add('M', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/M"));
            _buildingDefinition.Add('F', Game.Content.Load<FlapSettings.BuildingSettings>("settings/buildings/F"));
            // The 'G' building's texture height becomes _gryphonNestOffset, so gryphons spawned in
            // pairs start that far above the roof line.
            Texture2D ggs = TextureManager.Instance().texture(_buildingDefinition['G'].Texture);
            _gryphonNestOffset = ggs.Height;
            _buildingDefinition.Add('0', new FlapSettings.BuildingSettings()); // empty buliding
            _spriteBatch = new SpriteBatch(Game.GraphicsDevice);
            _dest = new Microsoft.Xna.Framework.Rectangle(
                0,
                Game.GraphicsDevice.Viewport.Height - _texture.Height,
                Game.GraphicsDevice.Viewport.Width,
                _texture.Height);
            _source = new Microsoft.Xna.Framework.Rectangle(
                0, 0,
                Game.GraphicsDevice.Viewport.Width,
                _texture.Height);
            // The hills sit directly above the terrain rectangle and show a viewport-wide slice of
            // the hill texture.
            _hillsDest = new Microsoft.Xna.Framework.Rectangle(
                0,
                _dest.Y - _hills.Height,
                Game.GraphicsDevice.Viewport.Width,
                _hills.Height);
            _hillsSource = new Microsoft.Xna.Framework.Rectangle(
                0, 0,
                Game.GraphicsDevice.Viewport.Width,
                _hills.Height);
            base.Initialize();
        }

        /// <summary>
        /// Per frame, in order: count down a queued level end, apply queued removals, advance mana
        /// and pickup sprites, then scroll. Nothing scrolls and base.Update is skipped while a menu
        /// is shown or scrolling is inactive.
        /// </summary>
        public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
        {
            // The countdown pauses while a menu is up or the dragon is dead. queueEndLevel sets
            // 600, so endLevel runs on the 601st counted frame, when the value drops below zero.
            if (_endLevelRequired && 
                !_engine.IsDisplayingMenu() &&
                _engine.Dragon.IsAlive 
                )
            {
                _framesUntilEndLevel--;
                if (_framesUntilEndLevel < 0)
                {
                    endLevel();
                }
            }
            // Removals queued during the previous frame are applied before anything else iterates
            // the lists.
            removeDeadBuildings();
            removeDeadKnights();
            removeDeadGryphons();
            removeDeadBosses();
            removeDeadSnakes();

            // A sprite whose Update returns false is queued and removed after the loop, because
            // the list cannot change during foreach.
            foreach (ManaSprite ms in _manaSprite)
            {
                bool isBeingRendered = ms.Update(gameTime);
                if (!isBeingRendered)
                {
                    _manaSpriteToRemove.Add(ms);
                }
            }
            removeDeadManaSprites();

            foreach (OnScreenPickup ops in _onScreenPickupSprite)
            {
                bool isBeingRendered = ops.Update(gameTime);
                if (!isBeingRendered)
                {
                    _onScreenPickupSpriteToRemove.Add(ops);
                }
            }
            removeDeadOnScreenPickupSprites();

            _scrollingActive = _engine.Dragon.IsAlive && 
                _boss.Count == 0 && 
                !_endLevelRequired;
            if( !_engine.IsDisplayingMenu() )
            {
                if( _scrollingActive )
                {
                    // The scroll speed's X is negative, so _sourceX grows. Example: 60 pixels per
                    // second over a 1/60 s frame adds 1, and _dest.X becomes -1.
                    _sourceX -= gameTime.ElapsedGameTime.TotalSeconds * CurrentBuildingScrollSpeed().X;
                    int roundedSourceX = (int)_sourceX;
                    _dest.X = -roundedSourceX;
                    _dest2.X = _dest.Right;

                    // Whole seconds are read before this frame's time is added. Once at least one
                    // whole second has built up and the window still fits inside the hill texture,
                    // the hills move that many pixels and the fraction is dropped. The result is a
                    // drift of about one pixel per second, and the hills stop at the texture's
                    // right end.
                    int roundedElapsedTimeSinceHillsMoved = (int)_elapsedTimeSinceHillsMoved;
                    _elapsedTimeSinceHillsMoved += gameTime.ElapsedGameTime.TotalSeconds;
                    if( roundedElapsedTimeSinceHillsMoved > 0 && 
                        _hillsSource.X + roundedElapsedTimeSinceHillsMoved + _hillsDest.Width < _hills.Width)
                    {
                        _hillsSource.X += roundedElapsedTimeSinceHillsMoved;
                        _elapsedTimeSinceHillsMoved = 0;
                    }
                    base.Update(gameTime);
                }
            }
        }

        /// <summary>
        /// Disposes each queued item, drops it from its live list, then clears the queue; every
        /// removeDead method below follows the same pattern.
        /// </summary>
        private void removeDeadManaSprites()
        {
            foreach (ManaSprite ms in _manaSpriteToRemove)
            {
                ms.Dispose();
                _manaSprite.Remove(ms);
            }
            _manaSpriteToRemove.Clear();
        }

        private void removeDeadOnScreenPickupSprites()
        {
            foreach (OnScreenPickup ops in _onScreenPickupSpriteToRemove)
            {
                ops.Dispose();
                _onScreenPickupSprite.Remove(ops);
            }
            _onScreenPickupSpriteToRemove.Clear();
        }

        private void removeDeadKnights()
        {
            foreach (Knight k in _knightToRemove)
            {
                k.Dispose();
                _knight.Remove(k);
            }
            _knightToRemove.Clear();
        }

        private void removeDeadGryphons()
        {
            foreach (Gryphon g in _gryphonToRemove)
            {
                g.Dispose();
                _gryphon.Remove(g);
            }
            _gryphonToRemove.Clear();
        }

        private void removeDeadBosses()
        {
            foreach (Boss b in _bossToRemove)
            {
                b.Dispose();
                _boss.Remove(b);
            }
            _bossToRemove.Clear();
        }

        private void removeDeadSnakes()
        {
            foreach (Snake s in _snakeToRemove)
            {
                s.Dispose();
                _snake.Remove(s);
            }
            _snakeToRemove.Clear();
        }

        private void removeDeadBuildings()
        {
            foreach (Building b in _buildingToRemove)
            {
                b.Dispose();
                _building.Remove(b);
            }
            _buildingToRemove.Clear();
        }

        /// <summary>
        /// Immediate mode draws in call order: hills first, then the two terrain strips, then mana
        /// sprites and pickup text on top. Nothing is drawn while a menu is displayed.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            if (!_engine.IsDisplayingMenu())
            {
                _spriteBatch.Begin(SpriteSortMode.Immediate,BlendState.AlphaBlend);
                _spriteBatch.Draw(_hills, _hillsDest, _hillsSource, Microsoft.Xna.Framework.Color.White, 0,Vector2.Zero,SpriteEffects.None,1.0f);
                _spriteBatch.Draw(_texture, _dest, _source, Microsoft.Xna.Framework.Color.White, 0, Vector2.Zero, SpriteEffects.None, 1.0f);
                _spriteBatch.Draw(_texture, _dest2, _source2, Microsoft.Xna.Framework.Color.White, 0, Vector2.Zero, SpriteEffects.None, 1.0f);
                foreach (ManaSprite ms in _manaSprite)
                {
                    ms.Render(_spriteBatch);
                }
                foreach (OnScreenPickup wp in _onScreenPickupSprite)
                {
                    wp.Render(_spriteBatch);
                }
                _spriteBatch.End();
                base.Draw(gameTime);

            }
        }
        /// <summary>
        /// A bomb counts as collided when it leaves the screen horizontally (past the right edge or
        /// more than 32 pixels left of it), hits an actor, or reaches the ground. Groups are tested
        /// in the order buildings, knights, gryphons, bosses, snakes. Testing stops at the first
        /// hit, so at most one actor's hasCollided returns true per call.
        /// </summary>
        internal bool hasCollided(Bomb bomb)
        {
            bool collided = 
                bomb.Position.X > Game.GraphicsDevice.Viewport.Width || 
                bomb.Position.X < Game.GraphicsDevice.Viewport.X-32;
            if (!collided)
            {
                foreach (Building b in _building)
                {
                    collided = b.hasCollided(bomb);
                    if (collided)
                    {
                        break;
                    }
                }
            }
            if (!collided)
            {
                foreach (Knight k in _knight)
                {
                    collided = k.hasCollided(bomb);
                    if (collided)
                    {
                        break;
                    }
                }
            }
            if (!collided)
            {
                foreach (Gryphon g in _gryphon)
                {
                    collided = g.hasCollided(bomb);
                    if (collided)
                    {
                        break;
                    }
                }
            }
            if (!collided)
            {
                foreach (Boss b in _boss)
                {
                    collided = b.hasCollided(bomb);
                    if (collided)
                    {
                        break;
                    }
                }
            }
            if (!collided)
            {
                foreach (Snake s in _snake)
                {
                    collided = s.hasCollided(bomb);
                    if (collided)
                    {
                        break;
                    }
                }
            }
            if (!collided)
            {
                // Adding _sourceX turns a screen X into a terrain column. The sprite-height offset
                // lets the bomb sprite's lower part reach the surface.
                collided = bomb.Position.Y + Bomb.SPRITE_HEIGHT > Height((int)(_sourceX + bomb.Position.X));
            }
            return collided;
        }
        /// <summary>
        /// Uses generous bounds: twice the sprite width past either side edge and one height past
        /// the top or bottom. Example: a 64-wide sprite counts as on screen for X from -128 to
        /// viewport width + 128.
        /// </summary>
        internal bool isOnScreen(Microsoft.Xna.Framework.Vector2 position, Microsoft.Xna.Framework.Rectangle sourceRectangle)
        {
            return position.X + sourceRectangle.Width * 2 >= 0 &&
                   position.X - sourceRectangle.Width * 2 <= Game.GraphicsDevice.Viewport.Width &&
                   position.Y + sourceRectangle.Height >= 0 &&
                   position.Y - sourceRectangle.Height <= Game.GraphicsDevice.Viewport.Height;
        }
        /// <summary>
        /// Keeps the sprite's centre inside the title-safe area horizontally and not above its top.
        /// Otherwise it keeps the centre no lower than the highest ground point under the sprite's
        /// left edge, middle and right edge. Example: h = 32 with ground heights 500, 480 and 510
        /// uses 480, so a Y of 460 is moved to 448.
        /// </summary>
        internal void constrainPosition(ref Microsoft.Xna.Framework.Vector2 position, Microsoft.Xna.Framework.Rectangle sourceRectangle)
        {
            int w = sourceRectangle.Width/2;
            int h = sourceRectangle.Height/2;
            if (position.X+w < Game.GraphicsDevice.Viewport.TitleSafeArea.Left)
            {
                position.X = Game.GraphicsDevice.Viewport.TitleSafeArea.Left - w;
            }
            else if (position.X + w > Game.GraphicsDevice.Viewport.TitleSafeArea.Right)
            {
                position.X = Game.GraphicsDevice.Viewport.TitleSafeArea.Right - w;
            }
            if (position.Y + h < Game.GraphicsDevice.Viewport.TitleSafeArea.Top)
            {
                position.Y = Game.GraphicsDevice.Viewport.TitleSafeArea.Top - h;
            }
            else
            {
                int leftHeight = Height((int)(_sourceX + position.X));
                int centerHeight = Height((int)(_sourceX + position.X + sourceRectangle.Width/2));
                int rightHeight = Height((int)(_sourceX + position.X + sourceRectangle.Width));
                int height = (int)MathHelper.Min(leftHeight, centerHeight);
                height = (int)MathHelper.Min(height, rightHeight);
                if (position.Y + h > height)
                {
                    position.Y = height-h;// may cause an intersection knight rocks right through from the rear
                }
            }
        }
        /// <summary>
        /// An arrow stops on the ground under its left X, or once it leaves the screen to the left
        /// or right.
        /// </summary>
        internal bool hasCollided(Arrow arrow)
        {
            bool hasCollided = false;
            if (!hasCollided)
            {
                hasCollided = 
                   arrow.Position.Y + Arrow.SPRITE_HEIGHT > Height((int)(_sourceX + arrow.Position.X)) || 
                   arrow.Position.X < 0 ||
                   arrow.Position.X > Game.GraphicsDevice.Viewport.Width;
            }
            return hasCollided;
        }
        internal bool powerupAvailable(int i)
        {
            return false;
        }
        /// <summary>
        /// Spawns a mounted knight just off the left edge, 64 pixels above the ground at the
        /// screen's left column.
        /// </summary>
        public void createKnight()
        {
            Knight k = new Knight(
                _engine,
                _knightSettings.Hitpoints,
                _knightSheet,
                TextureManager.Instance().normalMapTexture(_knightSheet.Name),
                new Vector2(-128, Height((int)_sourceX) - 64),
                Knight.Mobile.MOUNTED,
                null,
                _spriteBatch);
            setupKnight(k);
        }

        /// <summary>
        /// Applies the rules for each mobility, adds an arrow port unless the firing chance is
        /// zero, and registers the knight with the engine and this class. Sheep get a zero chance
        /// and so no port. Foot knights and ballistae fire from the sprite centre; mounted knights
        /// fire from the settings position.
        /// </summary>
        private void setupKnight(Knight k)
        {
            Vector2 arrowPosition = _engine.Background.KnightSettings.ArrowPosition;
            Arrow.FlamingState flaming = Arrow.FlamingState.EXTINGUISHED;
            Arrow.GravityAffected gravity = Arrow.GravityAffected.FALLS_TO_EARTH;
            float arrowChanceWhenActive = _knightSettings.chanceArrow;
            switch (k.Mobility)
            {
                case Knight.Mobile.SHEEP:
                    k.MustRemainOnSurface = true;
                    k.AddDragonHealthOnDeath = _sheepSettings.BonusHitpoints;
                    arrowChanceWhenActive = 0;
                    break;
                case Knight.Mobile.MOUNTED:
                    k.MustRemainOnSurface = true; // give the horse rank and he must must lumber
                    arrowPosition = _engine.Background.KnightSettings.ArrowPosition;
                    break;
                case Knight.Mobile.FOOT:
                    arrowPosition = new Vector2(k.Texture2d.Width / 2, k.Texture2d.Height / 2);
                    flaming = Arrow.FlamingState.FLAMING;
                    break;
                case Knight.Mobile.BALLISTA:
                    arrowPosition = new Vector2(k.Texture2d.Width / 2, k.Texture2d.Height / 2);
                    flaming = Arrow.FlamingState.FIREBALL;
                    gravity = Arrow.GravityAffected.IGNORE_GRAVITY;
                    k.pointAtDragon(_ballistaLauncherTexture);
                    break;
            }

            if (arrowChanceWhenActive != 0)
            {
                k.addArrowPort(arrowPosition, arrowChanceWhenActive, flaming, gravity);
            }
            // Knight mana is set here for every mobility; createSheepKnight overwrites it with the
            // sheep value afterwards.
            k.ManaValue = _knightSettings.ManaPoints;
            _engine.Components.Add(k);
            _knight.Add(k);

        }
        /// <summary>
        /// pos is the foot point: the sheet is shifted so it is centred on pos.X with its bottom at
        /// pos.Y. Example: a 64x96 sheet at (300,400) is placed at (268,304). Knights without a
        /// parent are kept on the surface.
        /// </summary>
        public Knight createFootKnight(Vector2 pos,Actor parent,Knight.Mobile mobile)
        {
            Texture2D sheet = _footKnightTexture;
            switch (mobile)
            {
                case Knight.Mobile.BALLISTA:
                    sheet = _ballistaKnightTexture;
                    break;
            }
            pos.X -= sheet.Width / 2;
            pos.Y -= sheet.Height;
            Knight k = new Knight(
                _engine,
                _knightSettings.Hitpoints,
                sheet,
                TextureManager.Instance().normalMapTexture(sheet.Name),
                pos,
                mobile,
                parent,
                _spriteBatch);
            if (parent == null)
            {
                k.MustRemainOnSurface = true;
            }
            setupKnight(k);
            return k;
        }
        /// <summary>
        /// Uses the same foot-point placement as createFootKnight with the sheep sheet. After
        /// setupKnight it applies the sheep mana and health bonus.
        /// </summary>
        public Knight createSheepKnight(Vector2 pos,Actor parent)
        {
            Texture2D sheet = _sheepSheet;
            pos.X -= sheet.Width / 2;
            pos.Y -= sheet.Height;
            Knight k = new Knight(
                _engine,
                _sheepSettings.Hitpoints,
                sheet,
                TextureManager.Instance().normalMapTexture(sheet.Name),
                pos,
                Knight.Mobile.SHEEP,
                parent,
                _spriteBatch);

            if (parent == null)
            {
                k.MustRemainOnSurface = true;// sheep can only stand, not walk across the screen
            }
            setupKnight(k);
            k.ManaValue = _sheepSettings.ManaPoints;
            k.AddDragonHealthOnDeath = _sheepSettings.BonusHitpoints;
            return k;
        }
        /// <summary>
        /// Uses the level's snake settings when named, else the engine default, and places the
        /// snake at the given screen X with Y on the ground there.
        /// </summary>
        internal Snake createSnake(Vector2 Position)
        {
            string snakeSettingsFile = _engine.Settings.DefaultSnake;
            if (_levelSettings.Snake.Length > 0)
            {
                snakeSettingsFile = _levelSettings.Snake;
            }
            FlapSettings.SnakeSettings ss = _engine.Content.Load<FlapSettings.SnakeSettings>(snakeSettingsFile);
            Vector2 pos = new Vector2(Position.X, Height((int)(_sourceX + Position.X)));
            Snake s = new Snake(_engine, ss, pos, _spriteBatch);
            _engine.Components.Add(s);
            _snake.Add(s);
            return s;
        }
        /// <summary>
        /// The cast maps the settings enum onto Knight.Mobile by numeric value, whereas
        /// knightMobile maps by name.
        /// </summary>
        internal Knight createKnight(Vector2 Position, FlapSettings.KnightSettings.Mobile mobile)
        {
            return createFootKnight(Position, null, (Knight.Mobile)mobile);
        }
        /// <summary>
        /// Spawns one gryphon at the given screen X on the ground there; setupGryphonParameters
        /// supplies the rank's settings and, for CLOUD, lifts it to Y 0.
        /// </summary>
        internal Gryphon createGryphon(Vector2 Position, FlapSettings.KnightSettings.GryphonRank rank)
        {
            Vector2 toDragon = new Vector2(Position.X, Height((int)(_sourceX + Position.X)));
            Vector2 outFrom = new Vector2(-128, 0);
            FlapSettings.KnightSettings ks;
            FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState flaming;
            FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected gravity;
            bool ignoreShield;
            string arrowTexture;
            string fireSound;
            Gryphon.MilitaryRank startingRank = (Gryphon.MilitaryRank)rank;
            setupGryphonParameters(
                startingRank, 
                ref toDragon, 
                ref outFrom, 
                out ks, 
                out flaming, 
                out gravity, 
                out ignoreShield, out arrowTexture, out fireSound);
            return createGryphon(
                startingRank, 
                ks, 
                flaming, 
                gravity, 
                ignoreShield, 
                arrowTexture, 
                fireSound, 
                toDragon);
        }
        /// <summary>
        /// Spawns a snake at the right edge of the screen, on the ground at that column.
        /// </summary>
        public Snake createSnake()
        {
            string snakeSettingsFile = _engine.Settings.DefaultSnake;
            if (_levelSettings.Snake.Length > 0)
            {
                snakeSettingsFile = _levelSettings.Snake;
            }
            FlapSettings.SnakeSettings ss = _engine.Content.Load<FlapSettings.SnakeSettings>(snakeSettingsFile);
            Snake s = new Snake(
                _engine, 
                ss, 
                new Vector2(
                    GraphicsDevice.Viewport.Width ,
                    Height((int)_sourceX + GraphicsDevice.Viewport.Width)), 
                    _spriteBatch);
            _engine.Components.Add(s);
            _snake.Add(s);
            return s;
        }
        /// <summary>
        /// Spawns three snakes at the same spot with tail rotations of -π/3, -π/2 and -2π/3
        /// radians, that is -60, -90 and -120 degrees.
        /// </summary>
        public List<Snake> createTripleSnake()
        {
            string snakeSettingsFile = _engine.Settings.DefaultSnake;
            if (_levelSettings.Snake.Length > 0)
            {
                snakeSettingsFile = _levelSettings.Snake;
            }
            FlapSettings.SnakeSettings ss = _engine.Content.Load<FlapSettings.SnakeSettings>(snakeSettingsFile);
            float rad = -(float)Math.PI/3;
            List<Snake> result = new List<Snake>(3);
            for (int i = 0; i != 3; i++)
            {
                Snake s = new Snake(
                    _engine,
                    ss,
                    new Vector2(
                        GraphicsDevice.Viewport.Width,
                        Height((int)_sourceX + GraphicsDevice.Viewport.Width)),
                        _spriteBatch);
                s.setTailRotation(rad);
                _engine.Components.Add(s);
                _snake.Add(s);
                rad -= (float)Math.PI/6;
                result.Add(s);
            }
            return result;
        }
        public List<Gryphon> createGryphonLord()
        {
            return createGryphon(Gryphon.MilitaryRank.LORD);
        }
        public List<Gryphon> createGryphonCloud()
        {
            return createGryphon(Gryphon.MilitaryRank.CLOUD);
        }
        public List<Gryphon> createGryphonCaptain()
        {
            return createGryphon(Gryphon.MilitaryRank.CAPTAIN);
        }
        public List<Gryphon> createGryphon()
        {
            return createGryphon(Gryphon.MilitaryRank.NORMAL);
        }
        /// <summary>
        /// Spawns a pair of the given rank. One starts at the right edge, 64 pixels plus the nest
        /// height above the ground at the left screen column; the other starts at (-128, 0), off
        /// the left edge. createGryphon sets Direction.REVERSED on any gryphon that starts left of
        /// the dragon.
        /// </summary>
        private List<Gryphon> createGryphon(Gryphon.MilitaryRank militaryRank)
        {
            Vector2 toRoof = new Vector2(GraphicsDevice.Viewport.Width, Height((int)_sourceX) - 64 - _gryphonNestOffset);
            Vector2 outFrom = new Vector2(-128, 0);
            FlapSettings.KnightSettings ks;
            FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState flaming;
            FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected gravity;
            bool ignoreShield;
            string arrowTexture;
            string fireSound;
            setupGryphonParameters(
                militaryRank,
                ref toRoof, 
                ref outFrom, 
                out ks,
                out flaming,
                out gravity,
                out ignoreShield,
                out arrowTexture,
                out fireSound);
            Gryphon gryphon1 = createGryphon(
                militaryRank,
                ks,
                flaming,
                gravity,
                ignoreShield,
                arrowTexture,
                fireSound,
                toRoof); // chase the dragon
            Gryphon gryphon2 = createGryphon(
                militaryRank,
                ks,
                flaming,
                gravity,
                ignoreShield,
                arrowTexture,
                fireSound,
                outFrom);// come from behind
            List<Gryphon> result = new List<Gryphon>(2);
            result.Add(gryphon1);
            result.Add(gryphon2);
            return result;
        }

        /// <summary>
        /// Fills the choices for each rank. NORMAL, and any rank not listed, uses the gryphon
        /// settings with flaming arrows that fall and respect shields. CAPTAIN and LORD fire
        /// gravity-free fireballs that ignore shields. CLOUD fires lightning with its own texture
        /// and sound, and moves standingAt to floatingAt's Y.
        /// </summary>
        private void setupGryphonParameters(
            Gryphon.MilitaryRank militaryRank, 
            ref Vector2 standingAt,
            ref Vector2 floatingAt,
            out FlapSettings.KnightSettings ks, 
            out FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState flaming, 
            out FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected gravity, 
            out bool ignoreShield, 
            out string overrideTexture,
            out string fireSound)
        {
            ks = _gryphonSettings;
            flaming = FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState.FLAMING;
            gravity = FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected.FALL_TO_EARTH;
            ignoreShield = false;
            overrideTexture = string.Empty;
            fireSound = string.Empty;
            switch (militaryRank)
            {
                case Gryphon.MilitaryRank.CAPTAIN:
                    ks = _gryphonCaptainSettings;
                    flaming = FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState.FIREBALL;
                    gravity = FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected.IGNORE_GRAVITY;
                    ignoreShield = true;
                    break;
                case Gryphon.MilitaryRank.LORD:
                    ks = _gryphonLordSettings;
                    flaming = FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState.FIREBALL;
                    gravity = FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected.IGNORE_GRAVITY;
                    ignoreShield = true;
                    break;
                case Gryphon.MilitaryRank.CLOUD:
                    ks = _gryphonCloudSettings;
                    flaming = FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState.LIGHTNING;
                    gravity = FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected.IGNORE_GRAVITY;
                    overrideTexture = "textures/small_lightning";
                    ignoreShield = true;
                    fireSound = "lightning_fire";
                    standingAt.Y = floatingAt.Y;
                    break;
            }
        }

        /// <summary>
        /// Builds the gryphon from the shared gryphon sheet with the normal map of the rank's
        /// texture, fits one arrow port at offset (64, 32) using the rank's settings, and registers
        /// it. A start left of the dragon's X sets Direction.REVERSED.
        /// </summary>
        private Gryphon createGryphon(
            Gryphon.MilitaryRank militaryRank,
            FlapSettings.KnightSettings ks, 
            FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState flaming,
            FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected gravity, 
            bool ignoreShield, 
            string overrideTexture,
            string fireSound,
            Vector2 position)
        {
            Gryphon gryphon = new Gryphon(
                _engine,
                _gryphonSheet,
                TextureManager.Instance().normalMapTexture(ks.Texture),
                position,
                _spriteBatch,
                militaryRank,
                ks
                );
            FlapSettings.BuildingSettings.ArrowPortSettings ap =
                new FlapSettings.BuildingSettings.ArrowPortSettings()
                {
                    Offset = new Vector2(64, 32),
                    chanceArrow = ks.chanceArrow,
                    Flaming = flaming,
                    Gravity = gravity,
                    IgnoreShield = ignoreShield,
                    ArrowTexture = overrideTexture,
                    FireSound = fireSound
                };
            gryphon.addArrowPort(ap);
            gryphon.ManaValue = ks.ManaPoints;
            _engine.Components.Add(gryphon);
            _gryphon.Add(gryphon);
            if (position.X < _engine.Dragon.Position.X)
            {
                gryphon.MotionDirection = Gryphon.Direction.REVERSED;
            }
            return gryphon;
        }
        /// <summary>
        /// Clamps X into the title-safe area and picks the mana or health texture by type. The
        /// sprite stays in this class's own list and is updated in Update and drawn in Draw rather
        /// than added as a component.
        /// </summary>
        public void createManaSprite(Vector2 pos, int value, ManaSprite.ManaSpriteType t)
        {
            if (pos.X > Game.GraphicsDevice.Viewport.TitleSafeArea.Right)
            {
                pos.X = Game.GraphicsDevice.Viewport.TitleSafeArea.Right;
            }
            if (pos.X < Game.GraphicsDevice.Viewport.TitleSafeArea.Left)
            {
                pos.X = Game.GraphicsDevice.Viewport.TitleSafeArea.Left;
            }
            Texture2D ms = ManaSprite.ManaSpriteType.MANA == t ? _manaSpriteTexture : _manaHealthSpriteTexture;
            ManaSprite m = new ManaSprite(_engine, pos, value, ms , t);
            _manaSprite.Add(m);
        }
        /// <summary>
        /// Shows the value as text with a leading plus; for example, 25 becomes "+25".
        /// </summary>
        public void createOnScreenPickupSprite(Vector2 pos, int value)
        {
            createOnScreenPickupSprite(pos, string.Format("+{0}", value));
        }
        public void createOnScreenPickupSprite(Vector2 pos, string text)
        {
            OnScreenPickup ops = new OnScreenPickup(_engine, pos, text, _onScreenPickupSpriteFont);
            _onScreenPickupSprite.Add(ops);
        }
        /// <summary>
        /// Tears down every actor. Buildings, knights, gryphons and snakes are marked dead before
        /// disposal, bosses run cleanup, and each is removed from the engine's components before
        /// its list is cleared. Mana and pickup sprites are only disposed, since this class does
        /// not add them as components.
        /// </summary>
        public void cleanupLevel()
        {
            _endLevelRequired = false;
            _framesUntilEndLevel = 0;// cleanup could have been called after it was set
            foreach (Building b in _building)
            {
                b.becomeDead();// so it is not included in war count
                b.Dispose();
                _engine.Components.Remove(b);
            }
            _building.Clear();
            foreach (Knight k in _knight)
            {
                k.becomeDead();
                k.Dispose();
                _engine.Components.Remove(k);
            }
            _knight.Clear();
            foreach (Gryphon g in _gryphon)
            {
                g.becomeDead();
                g.Dispose();
                _engine.Components.Remove(g);
            }
            _gryphon.Clear();
            foreach (Boss b in _boss)
            {
                b.cleanup();
                b.Dispose();
                _engine.Components.Remove(b);
            }
            _boss.Clear();
            foreach (Snake s in _snake)
            {
                s.becomeDead();
                s.Dispose();
                _engine.Components.Remove(s);
            }
            _snake.Clear();
            foreach (ManaSprite ms in _manaSprite)
            {
                ms.Dispose();
            }
            _manaSprite.Clear();
            foreach (OnScreenPickup ops in _onScreenPickupSprite)
            {
                ops.Dispose();
            }
            _onScreenPickupSprite.Clear();
            _texture = null;
        }
        /// <summary>
        /// Loads the level, lays out buildings, resets the hill window to its start and shows the
        /// start-level menu; it does not run cleanupLevel.
        /// </summary>
        public void startGame(int levelNumber)
        {
            level(levelNumber);
            createBuildings();
            _hillsSource = new Microsoft.Xna.Framework.Rectangle(
                0, 0,
                Game.GraphicsDevice.Viewport.Width,
                _hills.Height);
            _engine.displayMenu(FlapGame.State.START_LEVEL);
        }
        /// <summary>
        /// Update stops scrolling on its next pass because _endLevelRequired is set, and calls
        /// endLevel after the countdown.
        /// </summary>
        public void queueEndLevel()
        {
            _endLevelRequired = true;
            _framesUntilEndLevel = 600; // allow end-of-level 
        }
        /// <summary>
        /// Moves to the next level number; level() falls back to the level 26 settings once numbers
        /// run past the available files.
        /// </summary>
        public void endLevel()
        {
            _endLevelRequired = false;
            cleanupLevel();
            level(Level + 1);
            createBuildings();
            _engine.displayMenu(FlapGame.State.START_LEVEL);
        }

        /// <summary>
        /// Shows centred text in the title-safe area announcing that a bonus life is possible.
        /// </summary>
        public void displayBonusLifeBegin()
        {
            createOnScreenPickupSprite(
                new Vector2(Game.GraphicsDevice.Viewport.TitleSafeArea.Center.X,Game.GraphicsDevice.Viewport.TitleSafeArea.Center.Y),  
                "Bonus Life Possible!");
        }
        /// <summary>
        /// Matches the one-argument OnCreate shape; the argument is not used. It opens a new
        /// section that the following buildings join until endBonusLifeSection.
        /// </summary>
        public void startBonusLifeSection(object o)
        {
            _inBonusSection = true;
            _bonusSection.Add(new BonusSection(this));
        }
        public void endBonusLifeSection(object o)
        {
            _inBonusSection = false;
            _bonusSectionIndex++;
        }
        /// <summary>
        /// Stops scrolling, and a level without a boss queues the level end instead. The boss
        /// enters at the right edge at the top, with its foot knights placed at offsets from its
        /// position. The collision array is handed over and the field cleared; level() fills it
        /// again for the next level with a boss.
        /// </summary>
        public void createBoss()
        {
            _scrollingActive = false;
            if (_levelBossSettings == null)
            {
                queueEndLevel();
                return;
            }
            Boss b = new Boss(_engine, _levelBossSettings, new Vector2(GraphicsDevice.Viewport.Width, 0), _spriteBatch,_bossCollisionData);
            b.ManaValue = _levelBossSettings.ManaPoints;
            _engine.Components.Add(b);
            _boss.Add(b);
            foreach (FlapSettings.BossSettings.FootKnightSettings fks in _levelBossSettings.FootKnight)
            {
                createFootKnight(fks.Position + b.Position, b, knightMobile(fks.Mobile));
            }
            _bossCollisionData = null;
        }
        /// <summary>
        /// Maps by name: BALLISTA and MOUNTED carry across, and anything else becomes FOOT.
        /// </summary>
        Knight.Mobile knightMobile(FlapSettings.KnightSettings.Mobile mobile)
        {
            Knight.Mobile m = Knight.Mobile.FOOT;
            if (FlapSettings.KnightSettings.Mobile.BALLISTA == mobile)
            {
                m = Knight.Mobile.BALLISTA;
            }
            else if (FlapSettings.KnightSettings.Mobile.MOUNTED == mobile)
            {
                m = Knight.Mobile.MOUNTED;
            }
            return m;
        }
        /// <summary>
        /// Queues removal for the next Update's removeDead pass instead of changing the list now;
        /// the other queueRemove methods work the same way.
        /// </summary>
        internal void queueRemoveKnight(Knight k)
        {
            _knightToRemove.Add(k);
        }
        internal void queueRemoveBuilding(Building b)
        {
            _buildingToRemove.Add(b);
        }
        internal void queueRemoveGryphon(Gryphon gryphon)
        {
            _gryphonToRemove.Add(gryphon);
        }
        internal void queueRemoveBoss(Boss boss)
        {
            _bossToRemove.Add(boss);
        }
        internal void queueRemoveSnake(Snake snake)
        {
            _snakeToRemove.Add(snake);
        }
        /// <summary>
        /// Sets Y so the sprite's bottom rests on the ground under its horizontal centre.
        /// </summary>
        internal void constrainY(ref Microsoft.Xna.Framework.Vector2 position, Microsoft.Xna.Framework.Rectangle sourceRectangle)
        {
            int w = sourceRectangle.Width / 2;
            int height = Height((int)(_sourceX + position.X+w));
            position.Y = height - sourceRectangle.Height;
        }
        /// <summary>
        /// constrains a sprite to the surface and rotates the sprite 
        /// accordingly ( depicts an incline )
        /// </summary>
        internal void constrainY(ref Microsoft.Xna.Framework.Vector2 position, ref float rotation, Microsoft.Xna.Framework.Rectangle sourceRectangle)
        {
            int height1 = Height((int)(_sourceX + position.X));
            int height2 = Height((int)(_sourceX + position.X + sourceRectangle.Width));
            // Slope angle across the sprite width. With Y pointing down, a right side lower than
            // the left gives a positive angle. Example: heights 400 and 416 over 64 pixels give
            // atan2(16, 64), about 0.245 rad.
            rotation = (float)Math.Atan2(height2-height1, sourceRectangle.Width);
            position.Y = height1;
        }
        /// <summary>
        /// Random offset within the rectangle's size, each axis uniform from 0 up to but not
        /// including Width or Height; the rectangle's own X and Y are ignored.
        /// </summary>
        internal Vector2 newRandomVector(Rectangle SourceRectangle)
        {
            return new Vector2((float)(_random.NextDouble() * SourceRectangle.Width), (float)(_random.NextDouble() * SourceRectangle.Height));
        }
        /// <summary>
        /// Particles only collide with the ground, tested at their left X with their height added.
        /// </summary>
        internal bool hasCollided(Particle particle)
        {
            bool hasCollided = false;
            if (!hasCollided)
            {
                hasCollided =
                   particle.Position.Y + particle.Height > Height((int)(_sourceX + particle.Position.X));
            }
            return hasCollided;

        }

        /// <summary>
        /// Colour for clearing the screen: the level's sky, or CornflowerBlue when no level
        /// settings are loaded.
        /// </summary>
        internal Color clearColor()
        {
            if (_levelSettings != null)
            {
                return _levelSettings.SkyColour;
            }
            return Color.CornflowerBlue;
        }

        /// <summary>
        /// Adds the modifier, then calls its modifying hook with this background.
        /// </summary>
        internal void RegisterSpeedModifier(ISpeedModifier modifier)
        {
            _speedModifier.Add(modifier);
            modifier.modifying(this);
        }

        internal void removeModifier(ISpeedModifier modifier)
        {
            _speedModifier.Remove(modifier);
        }

        /// <summary>
        /// Zero while scrolling is inactive; otherwise the level speed multiplied by each
        /// registered factor in order. Example: -60 with factors 0.5 and 2 gives -60 again.
        /// </summary>
        public Vector2 CurrentBuildingScrollSpeed()
        {
            Vector2 result = _scrollingActive ? _currentBuildingScrollSpeed : Vector2.Zero;
            foreach (ISpeedModifier sm in _speedModifier)
            {
                result.X = result.X * sm.ScrollSpeedModifier();
            }
            return result;
        }

        /// <summary>
        /// Reached when a bonus section's last building is destroyed: it adds one life, shows
        /// centred text and plays the extra_life sound.
        /// </summary>
        internal void bonusSectionComplete(BonusSection bonusSection)
        {
            _engine.Dragon.Lives = _engine.Dragon.Lives + 1;
            createOnScreenPickupSprite(
                new Vector2(Game.GraphicsDevice.Viewport.TitleSafeArea.Center.X, Game.GraphicsDevice.Viewport.TitleSafeArea.Center.Y),  
                "Bonus Life!");
            SoundManager.Instance().PlaySound("extra_life");
        }

        /// <summary>
        /// OnCreate handler for windmills: adds four sail animations a quarter turn apart, at 0,
        /// π/2, π and 3π/2.
        /// </summary>
        public void createWindmillSails(object obs)
        {
            Building b = (Building)obs;
            b.addRotatingAnimation("settings/animations/windmill_sail");
            b.addRotatingAnimation("settings/animations/windmill_sail", (float)Math.PI/2);
            b.addRotatingAnimation("settings/animations/windmill_sail", (float)Math.PI);
            b.addRotatingAnimation("settings/animations/windmill_sail", (float)(3*Math.PI)/2);
        }

        /// <summary>
        /// Collects the alive and visible actors of every kind into a new list on each call and
        /// sorts it with ManaComparer.
        /// </summary>
        internal List<Actor> sortedTargets()
        {
            List<Actor> result = new List<Actor>(100);
            foreach (Building b in _building)
            {
                if (b.IsAlive && b.Visible)
                {
                    result.Add(b);
                }
            }

            foreach (Knight k in _knight)
            {
                if (k.IsAlive && k.Visible)
                {
                    result.Add(k);
                }
            }

            foreach (Boss b in _boss)
            {
                if (b.IsAlive && b.Visible)
                {
                    result.Add(b);
                }
            }

            foreach (Gryphon g in _gryphon)
            {
                if (g.IsAlive && g.Visible)
                {
                    result.Add(g);
                }
            }

            foreach (Snake s in _snake)
            {
                if (s.IsAlive && s.Visible)
                {
                    result.Add(s);
                }
            }

            IComparer<Actor> comp = new ManaComparer();
            result.Sort(comp);

            return result;
        }

        /// <summary>
        /// This is an explicit interface implementation, so it runs when the object is disposed
        /// through an IDisposable reference. The textures came from TextureManager and are only
        /// dropped here, while the SpriteBatch created in Initialize is disposed.
        /// </summary>
        void IDisposable.Dispose()
        {
            _texture = null;
            _hills = null;
            _knightSheet = null;
            _sheepSheet = null;
            _footKnightTexture = null;
            _ballistaKnightTexture = null;
            _ballistaLauncherTexture = null;
            _gryphonSheet = null;
            _manaSpriteTexture = null;
            _manaHealthSpriteTexture = null;
            _spriteBatch.Dispose();
            _spriteBatch = null;
            base.Dispose();
        }
	}
}
