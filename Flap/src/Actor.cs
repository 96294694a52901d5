/*
 * Provides the shared base for on-screen game objects. Each Update, while no menu is shown and the
 * actor is alive, it asks the subclass for a velocity, moves the position by elapsed seconds and
 * clamps it. It then recomputes visibility and advances particle emitters, rotating animations and
 * arrow ports. Draw renders arrow ports, the sprite (optionally through a shield or normal-map
 * shader) and a flickering shield overlay in one immediate-mode sprite batch, then draws
 * animations and particles after that batch ends. Actors form a parent/child tree with deferred
 * child removal and an observer list; death cascades down the tree, notifies observers and tears
 * down emitters.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Flap {

    /// <summary>
    /// Subclasses must supply determineVelocity, which Update calls on every live frame before
    /// moving the actor by Velocity. The other virtual hooks default to no input handling, no
    /// source-rectangle animation, a white tint and no reaction to observed deaths.
    /// </summary>
    public abstract class Actor : DrawableGameComponent, IDisposable {
        public const float SCALE_FACTOR = 256.0f;
        public const float SCALE_FACTOR_DIV_2 = SCALE_FACTOR / 2;

        FlapGame _flapGame;
        /// <summary>
        /// Defaults to true, but both constructors overwrite it from their supportsSmokeDamage
        /// argument; when false, no smoke emitters are created and updateHitPoints skips the ratio
        /// check.
        /// </summary>
        bool _supportsAddDamageSmoke = true;

        Texture2D _texture;
        Texture2D _normalMapTexture;
        Texture2D _shieldTexture;
        /// <summary>
        /// When non-null it is drawn instead of _texture; OverrideTexture keeps _sourceRectangle
        /// matched to whichever texture is active.
        /// </summary>
        Texture2D _overrideTexture;
        
        /// <summary>
        /// Both constructors set it to the starting hp, and nothing in this class changes it
        /// afterwards, so ratios are measured against the initial hit points.
        /// </summary>
        int _maxHp = 1;

        Vector2 _origin = new Vector2(0.0f, 0.0f);
        Vector2 _position;
        /// <summary>
        /// Measured in units per second: Update multiplies it by elapsed seconds, and Initialize
        /// resets it to zero.
        /// </summary>
        protected Vector2 _velocity;

        string _textureName;
        SpriteBatch _spriteBatch;
        /// <summary>
        /// Starts at (1, -1) in both constructors, and the same value is copied into
        /// _originalSpeedBoost.
        /// </summary>
        Vector2 _speedBoost;
        Vector2 _originalSpeedBoost;
        Rectangle _sourceRectangle;
        bool _isAlive;
        bool _mustRemainOnScreen;
        bool _mustRemainOnSurface;
        bool _mustRemainOnSurfaceBothEnds;
        /// <summary>
        /// Can reach zero without killing the actor; updateHitPoints ends life only when it drops
        /// below zero.
        /// </summary>
        int _hp;

        int _manaValue;

        float _rotation;
        List<ParticleEmitter> _particleEmitter;

        /// <summary>
        /// Holds the five smoke emitters. Each is also in _particleEmitter, so it is updated and
        /// drawn through that list rather than from here.
        /// </summary>
        List<ParticleEmitter> _damageEmitter;

        List<RotatingAnimation> _animation;
        /// <summary>
        /// Earliest total game time at which incrementSpriteColumn may advance the frame; starting
        /// at zero lets the first call advance as soon as any game time has passed.
        /// </summary>
        TimeSpan _nextSpriteAnimationTime = System.TimeSpan.Zero;

        int _spriteLine, _spriteColumn;
        /// <summary>
        /// Remaining Draw calls that show the shield. It is counted in drawn frames, not time, and
        /// only decremented while no menu is displayed.
        /// </summary>
        int _shieldFrames;

        List<ArrowPort> _arrowPort;

        SpriteEffects _spriteEffects;
        List<Actor> _children;
        /// <summary>
        /// Actors whose actorBecomeDead is called when this actor dies; the list is emptied after
        /// that notification.
        /// </summary>
        List<Actor> _observers;
        /// <summary>
        /// Removals from _children wait here until the next Update. A child that dies while this
        /// actor is iterating _children therefore does not modify the list mid-loop.
        /// </summary>
        List<Actor> _childrenToRemove;
        Actor _parent;

        Effect _shieldEffect;
        Effect _normalMapEffect;
        /// <summary>
        /// True whenever a normal map was found or supplied; it selects the lighting shader in Draw
        /// unless the shield is active.
        /// </summary>
        bool _useNormalMapEffect;

        /// <summary>
        /// A single instance reused on each normal-mapped draw and filled by reference by
        /// Engine.getLightValues.
        /// </summary>
        LightValues _lightValues = new LightValues();

        int _addDragonHealthOnDeath;

        public static float v1;
        public static float v2;

        public abstract void determineVelocity( GameTime gt );

        public SpriteEffects SpriteEffects {
            get { return _spriteEffects; }
            protected set { _spriteEffects = value; }
        }

        protected SpriteBatch SpriteBatch {
            get { return _spriteBatch; }
        }

        public Vector2 SpeedBoost {
            get { return _speedBoost; }
            set { _speedBoost = value; }
        }

        public Vector2 OriginalSpeedBoost {
            get { return _originalSpeedBoost; }
            set { _originalSpeedBoost = value; }
        }

        public Vector2 Velocity {
            get { return _velocity; }
            set { _velocity = value; }
        }

        public Vector2 Position {
            get { return _position; }
            set { _position = value; }
        }

        public int AddDragonHealthOnDeath {
            get { return _addDragonHealthOnDeath; }
            set { _addDragonHealthOnDeath = value; }
        }

        public bool IsAlive {
            get { return _isAlive; }
            set { _isAlive = value; }
        }

        public Rectangle SourceRectangle {
            get { return _sourceRectangle; }
            protected set { _sourceRectangle = value; }
        }

        public FlapGame Engine {
            get { return _flapGame; }
        }

        public bool MustRemainOnScreen {
            get { return _mustRemainOnScreen; }
            set { _mustRemainOnScreen = value; }
        }

        public int HitPoints {
            get { return _hp; }
            set { _hp = value; }
        }

        public int MaxHitPoints {
            get { return _maxHp; }
        }

        public float Rotation {
            get { return _rotation; }
            set { _rotation = value; }
        }

        public Vector2 Origin {
            get { return _origin; }
            set { _origin = value; }
        }

        public int ManaValue {
            get { return _manaValue; }
            set { _manaValue = value; }
        }

        public Texture2D Texture2d {
            get { return _texture; }
        }

        protected TimeSpan NextSpriteAnimationTime {
            get { return _nextSpriteAnimationTime; }
            set { _nextSpriteAnimationTime = value; }
        }
        
        public int SpriteLine {
            get { return _spriteLine; }
            set { _spriteLine = value; }
        }

        public int SpriteColumn {
            get { return _spriteColumn; }
            set { _spriteColumn = value; }
        }

        public bool MustRemainOnSurface {
            get { return _mustRemainOnSurface; }
            set { _mustRemainOnSurface = value; }
        }

        public bool MustRemainOnSurfaceBothEnds {
            get { return _mustRemainOnSurfaceBothEnds; }
            set { _mustRemainOnSurfaceBothEnds = value; }
        }

        public bool SupportsAddDamageSmoke {
            get { return _supportsAddDamageSmoke; }
            protected set { _supportsAddDamageSmoke = value; }
        }

        public Actor Parent {
            get { return _parent; }
        }
        // --------------------------------------------------------------------------------------------
        // Property Code
        // --------------------------------------------------------------------------------------------
        public void OverrideTexture( Texture2D texture ) {
            // Passing null returns to the base texture. Either way the source rectangle is reset
            // to the whole texture, which discards any sprite-sheet frame until setSourceRectangle
            // runs again.
            _overrideTexture  = texture;
            if ( _overrideTexture != null ) {
                _sourceRectangle = new Rectangle( 0, 0, texture.Width, texture.Height );               
            } else {
                _sourceRectangle = new Rectangle( 0, 0, _texture.Width, _texture.Height );            
            }             
        }

        public bool hasOverrideTexture() {
            return  (_overrideTexture != null);  
        }
        protected bool hasParticleEmitters() {
            return _particleEmitter.Count > 0;
        }

        /// <summary>
        /// animationSpeed is a delay in seconds; for example, 0.1 at 5.0 s of total game time
        /// schedules the next frame for 5.1 s.
        /// </summary>
        private void setNextSpriteAnimationTime( GameTime gt, float animationSpeed ) {
            _nextSpriteAnimationTime = gt.TotalGameTime + System.TimeSpan.FromSeconds( animationSpeed );
        }
        // -------------------------------------------------------------------------------------------
        // Constructors, Initializers 
        // -------------------------------------------------------------------------------------------
        public Actor( FlapGame game, int hp, string texturePath, Vector2 pos, SpriteBatch sp, bool supportsSmokeDamage ) : base( game ) {
            // Looks up the texture and normal map by path from the TextureManager singleton. The
            // path is kept so LoadContent can fetch the texture again if it has been cleared.
            _spriteBatch = sp;
            _textureName = texturePath;
            _texture = TextureManager.Instance().texture( texturePath );
            _normalMapTexture = TextureManager.Instance().normalMapTexture( texturePath );
            _useNormalMapEffect = ( _normalMapTexture != null );
            _sourceRectangle = new Rectangle( 0, 0, _texture.Width, _texture.Height );
            _position = pos;
            _speedBoost = new Vector2( 1.0f, -1.0f );
            _originalSpeedBoost = _speedBoost;
            _isAlive = true;
            _flapGame = game;
            _mustRemainOnScreen = false;
            _mustRemainOnSurface = false;
            _hp = hp;
            _maxHp = _hp;
            _particleEmitter = new List<ParticleEmitter>( 4 );
            _damageEmitter = new List<ParticleEmitter>( 5 );

            _animation = new List<RotatingAnimation>( 2 );
            _arrowPort = new List<ArrowPort>( 3 );

            _children = new List<Actor>( 3 );
            _childrenToRemove = new List<Actor>( 3 );
            _observers = new List<Actor>( 3 );

            // Smoke emitters are built last because they need Engine, the source rectangle, the
            // position and both emitter lists to be set already.
            _supportsAddDamageSmoke = supportsSmokeDamage;
            if ( supportsSmokeDamage ) {
                addSmokeDamageEmitters();
            }
        }

        /// <summary>
        /// Takes ready-made textures and an optional parent. No texture name is stored, so
        /// LoadContent cannot reload the texture for actors built this way.
        /// </summary>
        public Actor( FlapGame game, int hp, Texture2D tex, Texture2D normalmaptex, Vector2 pos, Actor parent, SpriteBatch sp, bool supportsSmokeDamage) : base( game ) {
            _spriteBatch = sp;
            _texture = tex;                       
            _normalMapTexture = normalmaptex;
            _useNormalMapEffect = ( _normalMapTexture != null );

            _sourceRectangle = new Rectangle( 0, 0, _texture.Width, _texture.Height );
            _position = pos;
            _speedBoost = new Vector2( 1.0f, -1.0f );
            _originalSpeedBoost = _speedBoost;
            _isAlive = true;
            _flapGame = game;
            _mustRemainOnScreen = false;
            _mustRemainOnSurface = false;
            _hp = hp;
            _maxHp = _hp;
            _particleEmitter = new List<ParticleEmitter>( 2 );
            _damageEmitter = new List<ParticleEmitter>( 5 );

            _animation = new List<RotatingAnimation>( 4 );
            _arrowPort = new List<ArrowPort>( 3 );

            _children = new List<Actor>( 3 );
            _childrenToRemove = new List<Actor>( 3 );
            _observers = new List<Actor>( 3 ); 

            _parent = parent;
            // Registering with the parent lets the parent's becomeDead cascade to this actor.
            if ( _parent != null ) {
                _parent.addChild( this );
            }
            _supportsAddDamageSmoke = supportsSmokeDamage;
            if ( supportsSmokeDamage ) {
                addSmokeDamageEmitters();
            }
        }
        /// <summary>
        /// Creates five smoke emitters at offsets from Engine.Background.newRandomVector over the
        /// sprite's source rectangle and disables them at once; activateDamageEmitter later resets
        /// them when hit points change.
        /// </summary>
        private void addSmokeDamageEmitters() {
            _damageEmitter.Add( addParticleEmitter( "settings/smoke_damage", Engine.Background.newRandomVector( SourceRectangle ) ) );
            _damageEmitter.Add( addParticleEmitter( "settings/smoke_damage", Engine.Background.newRandomVector( SourceRectangle ) ) );
            _damageEmitter.Add( addParticleEmitter( "settings/smoke_damage", Engine.Background.newRandomVector( SourceRectangle ) ) );
            _damageEmitter.Add( addParticleEmitter( "settings/smoke_damage", Engine.Background.newRandomVector( SourceRectangle ) ) );
            _damageEmitter.Add( addParticleEmitter( "settings/smoke_damage", Engine.Background.newRandomVector( SourceRectangle ) ) );
            foreach ( ParticleEmitter pe in _damageEmitter ) {
                pe.Disable();
            }
        }
        /// <summary>
        /// The shield and normal-map shaders and the shield texture are fetched here rather than in
        /// the constructors, so Draw depends on Initialize having run.
        /// </summary>
        public override void Initialize() {
            _shieldTexture = TextureManager.Instance().texture( "textures/shield" );
            _shieldEffect = EffectManager.Instance().effect( "effects/shield" );
            _normalMapEffect = EffectManager.Instance().effect( "effects/normalmap" );

            _velocity = Vector2.Zero;
            base.Initialize();
        }
 
        /// <summary>
        /// Child cleanup and source-rectangle updates run every frame, even with a menu shown or
        /// after death, while movement and attached effects run only for a live actor outside
        /// menus. Order matters: velocity is decided before moving, the position is clamped before
        /// visibility is measured, and arrow ports read Visible, so they must follow
        /// updateVisibility.
        /// </summary>
        public override void Update( GameTime gameTime ) {
            removeChildren();
            updateSourceRectangle( gameTime );
            if ( !Engine.IsDisplayingMenu() && _isAlive ) {

                if ( isUserControlled() ) {
                    checkForInput( gameTime );
                }
                determineVelocity( gameTime );
                // This keeps movement independent of frame rate: a velocity of (120, 0) over a
                // 0.0167 s frame moves the actor about 2 units right.
                _position += Vector2.Multiply( _velocity, (float) ( gameTime.ElapsedGameTime.TotalSeconds ) );
                checkAndConstrainPosition();
                updateVisibility();
                updateParticleEmitters( gameTime );
                updateAnimations( gameTime );
                updateArrowPorts( gameTime );
                base.Update( gameTime );
            }
        }

        private void removeChildren() { // called first so that child rendered clean upto most recent Update
            foreach ( Actor a in _childrenToRemove ) {
                _children.Remove( a );
            }
            _childrenToRemove.Clear();
        }

        /// <summary>
        /// Empties the observer list; becomeDead calls it last, after every observer has been
        /// notified.
        /// </summary>
        private void removeObservers() {
            _observers.RemoveRange( 0, _observers.Count );
        }

        public void addArrowPort( Vector2 offset, float chancePerSecond, Arrow.FlamingState flaming, Arrow.GravityAffected gravity ) {
            _arrowPort.Add( new ArrowPort( Engine, offset, chancePerSecond, flaming, gravity ) );
        }

        public void addArrowPort( FlapSettings.BuildingSettings.ArrowPortSettings aps ) {
            _arrowPort.Add( new ArrowPort( Engine, aps ) );
        }

        protected void updateArrowPortOffset( Vector2 offset ){
            foreach ( ArrowPort ap in _arrowPort ) {
                ap.offset( offset );
            }
        }

        /// <summary>
        /// Ports update only while the actor is visible, and they receive the sprite's top-left
        /// corner, Position minus Origin.
        /// </summary>
        private void updateArrowPorts( GameTime gameTime ) {
            if ( Visible ) {
                foreach ( ArrowPort ap in _arrowPort ) {
                    ap.Update( gameTime, Position - Origin );
                }
            }
        }

        /// <summary>
        /// Each emitter is anchored to Position minus Origin before stepping;
        /// renderParticleEmitters later sets ActorPosition to Position itself before drawing.
        /// </summary>
        protected void updateParticleEmitters( GameTime gameTime ) {
            foreach ( ParticleEmitter pe in _particleEmitter ) {
                pe.ActorPosition = Position - Origin;
                pe.Update( gameTime );
            }
        }

        protected void updateAnimations( GameTime gameTime ) {
            foreach ( RotatingAnimation ra in _animation ) {
                ra.Update( gameTime );
            }
        }

        /// <summary>
        /// Recomputed after each move from the background's on-screen test on the current position
        /// and source rectangle; overrides can change what counts as visible.
        /// </summary>
        protected virtual void updateVisibility() {
            Visible = Engine.Background.isOnScreen( _position, _sourceRectangle ); 
        }
        /// <summary>
        /// Reloads the texture by name only when it is null, then resets the source rectangle to
        /// the full texture, replacing any frame chosen earlier.
        /// </summary>
        protected override void LoadContent() {
            if ( _texture == null ) {
                _texture = TextureManager.Instance().texture( _textureName );
            }
            _sourceRectangle = new Rectangle( 0, 0, _texture.Width, _texture.Height );
            base.LoadContent();
        }

        /// <summary>
        /// Returns a unit vector that turns at speed radians per second of total game time; at
        /// speed 1 and 3.14 s it is about (-1, 0).
        /// </summary>
        private static Vector2 MoveInCircle( GameTime gameTime, float speed ) {
            double time = gameTime.TotalGameTime.TotalSeconds * speed;
            float x = (float) Math.Cos( time );
            float y = (float) Math.Sin( time );
            return new Vector2( x, y );
        }

        /// <summary>
        /// Everything up to End goes through one batch in Immediate mode, so the shader pass
        /// applied right after Begin is in force for the sprite draw. The shield shader takes
        /// precedence over the normal-map shader, and arrow ports are drawn before the sprite.
        /// </summary>
        public override void Draw( GameTime gameTime ) {
            if ( !Engine.IsDisplayingMenu() ) {
                _spriteBatch.Begin( SpriteSortMode.Immediate, BlendState.AlphaBlend );
                bool shield = _shieldFrames>0;
                if ( shield ) {
                    // The shader strength grows as the shield runs out: 40 frames give 8/40 = 0.2,
                    // 8 frames give 1.0 and 4 frames give 2.0.
                    _shieldEffect.Parameters["amount"].SetValue( 8.0f / _shieldFrames ); 
                    _shieldEffect.CurrentTechnique.Passes[0].Apply();
                } else if ( _useNormalMapEffect ) {
                    // The normal map goes into texture slot 1, and the engine supplies the light
                    // direction and colour for this actor's position and size.
                    Engine.GraphicsDevice.Textures[1] = _normalMapTexture;
                    Engine.getLightValues( Position, SourceRectangle, ref _lightValues  );
                    _normalMapEffect.Parameters["LightDirection"].SetValue( _lightValues.Direction );
                    _normalMapEffect.Parameters["LightColor"].SetValue( _lightValues.Colour );
                    _normalMapEffect.CurrentTechnique.Passes[0].Apply();
                }

                foreach ( ArrowPort ap in _arrowPort ) {
                    if ( ap.wantsRender() ) {
                        ap.Render( _spriteBatch, Position - Origin );
                    }
                }
                // An override texture replaces the base texture for this draw only; the base
                // texture itself is kept.
                Texture2D tex = _overrideTexture != null ? _overrideTexture : _texture;
                _spriteBatch.Draw( tex, _position, _sourceRectangle, getColour(), Rotation, Origin, 1.0f, _spriteEffects, 0.0f );

                if ( _shieldFrames > 0 ) {
                    _shieldFrames--;
                    // The overlay is drawn at the sprite's size, and the flips change per frame to
                    // make it flicker. Counting frames left after the decrement, 6 gives both
                    // flips, 4 horizontal only, 3 vertical only and 5 none.
                    SpriteEffects effects = SpriteEffects.None;
                    if ( _shieldFrames % 2 == 0 ) effects = effects | SpriteEffects.FlipHorizontally;
                    if ( _shieldFrames % 3 == 0 ) effects = effects | SpriteEffects.FlipVertically;
                    _spriteBatch.Draw( _shieldTexture, new Rectangle( (int) _position.X, (int) _position.Y, _sourceRectangle.Width, _sourceRectangle.Height ), null, Color.White, Rotation, Origin, effects, 0.0f );
                }
                _spriteBatch.End();
                // Animations are drawn after the batch ends and receive the normal-map shader in
                // preference to the shield shader, the reverse of the priority used for the sprite
                // above.
                foreach ( RotatingAnimation ra in _animation ) {
                    ra.Render( _spriteBatch, Position - Origin, _useNormalMapEffect ? _normalMapEffect : shield  ? _shieldEffect : null );
                }

                renderParticleEmitters( gameTime );
                base.Draw( gameTime );
           }
        }

        /// <summary>
        /// Only enabled emitters are drawn, so the disabled smoke emitters are skipped until they
        /// are reset.
        /// </summary>
        protected void renderParticleEmitters( GameTime gameTime ) {
            if ( _particleEmitter.Count > 0 ) {
                foreach ( ParticleEmitter pe in _particleEmitter ) {
                    if ( pe.IsEnabled ) {
                        pe.ActorPosition = Position;
                        pe.Draw( _spriteBatch, gameTime );
                    }
                }
            }
        }

        public virtual Color getColour() { 
            return Color.White;
        }

        /// <summary>
        /// Uses float division, so a zero maximum raises no exception. For example, 30 of 120 gives
        /// 0.25, and the result is negative once hit points fall below zero.
        /// </summary>
        internal float hitPointRatio (){
            return ( (float) _hp ) / _maxHp;
        }

        public virtual void checkForInput( GameTime gt ) {
        }

        public virtual void updateSourceRectangle( GameTime gt ) {
        }

        public virtual bool isUserControlled() {
            return false;
        }
        /// <summary>
        /// amount is subtracted, so a negative amount heals. Death needs hit points below zero:
        /// with 10 hp, a hit of 10 leaves 0 and the actor alive, while a hit of 11 kills it.
        /// </summary>
        protected void updateHitPoints( int amount ) {
            int old = _hp;
            _hp -= amount;

            if ( _hp < 0 ) {
                _isAlive = false;
                becomeDead();
            } else if ( SupportsAddDamageSmoke ) {
                // While hit points stay between zero and the maximum, the ratios lie in 0 to 1,
                // and % 25 leaves them unchanged, so any change triggers smoke. For example, with
                // 100 max, going from 80 to 70 compares 0.8 with 0.7.
                float oldRatio = (float) old / MaxHitPoints;
                float newRatio = ( (float) _hp ) / MaxHitPoints;
                if ( (oldRatio) % 25 != ( newRatio) %25 ) {
                    activateDamageEmitter();
                }
            }   
        }
        
        /// <summary>
        /// Calls reset only on emitters that are not enabled and leaves running ones untouched.
        /// </summary>
        private void activateDamageEmitter() {
            foreach ( ParticleEmitter pe in _damageEmitter ) {
                if ( !pe.IsEnabled ) {
                     pe.reset();
                }
            }        
        }

        /// <summary>
        /// Observers are told first. The parent then queues this actor's removal instead of
        /// removing it at once, which matters because a dying parent is iterating its _children
        /// when it calls this. Next the parent link is cut, each child is marked dead and dies in
        /// turn, and finally emitters are dropped and observers cleared. Overrides that skip this
        /// base call lose the cascade.
        /// </summary>
        public virtual void becomeDead() {
            foreach ( Actor a in  _observers ) {
                a.actorBecomeDead( this );
            }
            if ( _parent != null ) {
                _parent.queueRemoveChild( this );
            }
            _parent = null;
            foreach ( Actor a in  _children ) {
                a._isAlive = false;
                a.becomeDead();
            }
            destroyParticleEmitters();
            removeObservers();
        }

        /// <summary>
        /// Called on each actor in a dying actor's observer list; does nothing by default.
        /// </summary>
        protected virtual void actorBecomeDead( Actor a ) {

        }
        // ---------------------------------------------------------------------------------------------------------------------
        //  Particle Emitter Management
        // ---------------------------------------------------------------------------------------------------------------------
        public ParticleEmitter addParticleEmitter( string definition, Vector2 offset) {
            // Each new emitter starts at the sprite's top-left, Position minus Origin, plus its
            // own offset, and joins the list that Update and Draw walk.
            ParticleEmitter returnValue = new ParticleEmitter( Engine, base.Game.Content, definition, Position - Origin, offset );
            _particleEmitter.Add( returnValue );
            return returnValue;
        }
        public ParticleEmitter addParticleEmitter( string definition, Vector2 offset, Rectangle rect) {
            ParticleEmitter returnValue = new ParticleEmitter( Engine, base.Game.Content, definition, Position - Origin, offset, rect );
            _particleEmitter.Add( returnValue );
            return returnValue;
        }
        /// <summary>
        /// Resets each emitter, then swaps in a fresh empty list, so the old emitters are no longer
        /// updated or drawn; the smoke emitters stay referenced only by _damageEmitter.
        /// </summary>
        public void destroyParticleEmitters() {
            foreach ( ParticleEmitter pe in _particleEmitter ) {                         
                pe.reset();                  
            }               
            _particleEmitter = new List<ParticleEmitter>( 2 );         
        }
        /// <summary>
        /// Unlike destroyParticleEmitters, this and disableParticleEmitters keep the emitters
        /// attached.
        /// </summary>
        public void resetParticleEmitters() {
            foreach ( ParticleEmitter pe in _particleEmitter ) {                         
                pe.reset();                  
            }                
        }

        public void disableParticleEmitters() {
            foreach ( ParticleEmitter pe in _particleEmitter ) {                         
                pe.Disable();                  
            }                      
        }
   
        // ---------------------------------------------------------------------------------------------------------------------
        // sprite techniques
        // ---------------------------------------------------------------------------------------------------------------------
        protected void setSourceRectangle( int width, int height ) {
            _sourceRectangle.X= _spriteColumn * width ;  
            _sourceRectangle.Y= _spriteLine  * height; 
            _sourceRectangle.Width = width;
            _sourceRectangle.Height = height;
        }

        /// <summary>
        /// Advances at most one column per call and only after the scheduled time. It wraps after
        /// column maxFrames, so columns 0 to maxFrames inclusive are used: with maxFrames 3 the
        /// columns run 0,1,2,3,0, and true is returned on the wrap. The source rectangle is not
        /// touched, so setSourceRectangle has to follow.
        /// </summary>
        protected bool incrementSpriteColumn( GameTime gt, int maxFrames, float animationSpeed = 0.1f ) {
            bool loop = false;
            if ( gt.TotalGameTime > NextSpriteAnimationTime ) {
                _spriteColumn++;
                if ( _spriteColumn > maxFrames  ) {
                    _spriteColumn = 0;
                    loop = true;
                }
                setNextSpriteAnimationTime( gt, animationSpeed );
            }
            return loop;
        }
        // --------------------------------------------------------------------------------------------
        // Administrative Code
        // --------------------------------------------------------------------------------------------
        protected void incrementShieldFrames( int nFrames ) {
            // Adds to any remaining shield count instead of replacing it, and plays the shield
            // sound on every call.
            _shieldFrames += nFrames; 
            SoundManager.Instance().PlaySound( "shield" );
        }

        internal void addChild( Actor a ) {
            _children.Add( a );
        }

        internal void queueRemoveChild( Actor a ) { // do it later so that 'the child can be rendered with the same parent position
            _childrenToRemove.Add( a );
        }
        // --------------------------------------------------------------------------------------------
        // When an actor has animations attached to it. use this function
        // --------------------------------------------------------------------------------------------
        public void addRotatingAnimation( string animationdef ) {
            _animation.Add( new RotatingAnimation( Engine, Engine.Content, animationdef ) );
        }

        /// <summary>
        /// Overrides the animation's starting angle after its definition has loaded.
        /// </summary>
        public void addRotatingAnimation( string animationdef, float overrideStartingAngle ) {
            RotatingAnimation ra = new RotatingAnimation( Engine, Engine.Content, animationdef );
            ra.Theta = overrideStartingAngle;
            _animation.Add( ra );
        }

        /// <summary>
        /// Duplicates are not checked, so an actor added twice is notified twice; removeObserver
        /// takes out only the first occurrence.
        /// </summary>
        public void addObserver( Actor a ) {
            _observers.Add( a );
        }

        public void removeObserver( Actor a ) {
            _observers.Remove( a );
        }

        /// <summary>
        /// Both constraints can apply in one call: screen clamping runs first, then surface
        /// snapping on Y. The both-ends variant can also change _rotation through its ref argument.
        /// </summary>
        public void checkAndConstrainPosition() {
            if ( MustRemainOnScreen ) {
                Engine.Background.constrainPosition( ref _position, _sourceRectangle );
            } 
            if ( MustRemainOnSurface ) {
                if ( MustRemainOnSurfaceBothEnds ) {
                    Engine.Background.constrainY( ref _position, ref _rotation, _sourceRectangle );
                } else {
                    Engine.Background.constrainY( ref _position, _sourceRectangle );
                }
            }
        }
    
        // -------------------------------------------------------------------------------------------
        // Garbage Collection Support
        // -------------------------------------------------------------------------------------------
  
        public void Dispose() {
            // Disposes the emitters and arrow ports, empties every list and drops references
            // before the base dispose. _damageEmitter is only cleared, because its emitters were
            // added to _particleEmitter when they were created.
            _shieldTexture = null;
            _shieldEffect = null;
            _normalMapEffect = null;
            _texture = null; 
            _spriteBatch = null;   
            _normalMapTexture = null;
            _flapGame = null;
            _parent = null;
            _damageEmitter.Clear();
            foreach( ParticleEmitter pe in _particleEmitter ) {
                pe.Dispose();            
            }
            _particleEmitter.Clear();
            _children.Clear();
            _animation.Clear();
            _observers.Clear();
            _childrenToRemove.Clear();
            _overrideTexture = null;
            foreach ( ArrowPort ap in _arrowPort ) {
                ap.Dispose();
            }
            _arrowPort.Clear();
            
            base.Dispose();
        }
    }
}
