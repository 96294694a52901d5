/*
 * A bomb actor that is launched, flies, and is retired by `doCollision`, which sets off the
 * engine's explosion, removes its lights and disables its particle emitters. `fire` resets the
 * state `doCollision` cleared, so a bomb can be launched again. `fire` drops the bomb under
 * gravity, and `determineVelocity` adds to its downward speed each frame. `fireAt` steers it
 * toward an actor, registering the bomb as that actor's observer through `Target`, so
 * `actorBecomeDead` can drop the target if it dies mid-flight. `Update` rebuilds the collision box
 * each frame and explodes the bomb on background contact, while `Damage` drives both the
 * smoke/orange-light effect and the red tint.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

using FlapSettings;

namespace Flap
{
    public class Bomb : Actor, IDisposable
    {
        public const int SPRITE_WIDTH         = 32;
        public const int SPRITE_WIDTH_DIV_2   = SPRITE_WIDTH / 2;
        public const int BASE_DAMAGE          = 10;
        public  const int SPRITE_HEIGHT       = 32; 
        public  const int SPRITE_HEIGHT_DIV_2 = SPRITE_HEIGHT / 2;

        public enum CollisionExplosion
        {
            NONE,
            GROUND
        }

        /// <summary>
        /// When positive, this replaces the computed damage outright and suppresses the red tint;
        /// `doCollision` zeroes it, so an override lasts for one flight only.
        /// </summary>
        private int     _overrideDamage   = 0;
        private int     _damage           = BASE_DAMAGE;
        private bool    _gravityAffected; 
        private Dragon  _dragon;
        private Light   _orangeLight = null;
        private Light   _blueLight   = null;
        /// <summary>
        /// Rebuilt at the start of every `Update` from the top-left `Position`, so `hasCollided`
        /// tests against where the bomb was on the last update.
        /// </summary>
        private Rectangle _collisionBox;

        private ParticleEmitter _smokeParticles         = null;
        private List<ParticleEmitter>  _breathParticles = null;
        private List<ParticleEmitter> _twinkleParticles = null;

        /// <summary>
        /// Changed only through `Target`, which keeps the observer registration on the target in
        /// step with this field.
        /// </summary>
        private Actor _target = null;
        

        /// <summary>
        /// With no override, base damage is scaled by the dragon's modifier and truncated: 10 × 1.5
        /// gives 15, and 10 × 1.25 gives 12. An override of 25 returns 25 whatever the modifier.
        /// </summary>
        public int Damage()
        {
            if ( _overrideDamage > 0 )
            {
                return(_overrideDamage);
            }
            return((int) (_damage * _dragon.damageModifier()));
        }

        public Dragon Dragon
        {
            get { return (_dragon); }
        }
        public bool GravityAffected
        {
            get { return(_gravityAffected); }
            set { _gravityAffected = value; }
        }

        /// <summary>
        /// The point at the sprite's horizontal centre and bottom edge, measured from `Position`:
        /// `Position` (100, 50) gives (116, 82).
        /// </summary>
        public Vector2 CollisionPosition()
        {
            return (new Vector2(Position.X + SPRITE_WIDTH_DIV_2, Position.Y + SPRITE_HEIGHT)); 
        }

        public Bomb(FlapGame game, int hp, string texturePath, Vector2 pos, Dragon d, SpriteBatch sp) :
            base(game, hp, texturePath, pos, sp, false)
        {
            // A straight-down starting speed; every `fire`/`fireAt` overwrites it.
            Velocity     = new Vector2( 0, 10.0f );

            DrawOrder    = 1000;
            _dragon      = d;
            _target      = null;

            _blueLight   = Light.createLight(game, "settings/lights/blue_light");
            _orangeLight = Light.createLight(game, "settings/lights/orange_light");

            Origin       = new Vector2(SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT_DIV_2);

            // Places the breath emitters 16 pixels below the emitter origin.
            Vector2 particleOffset = new Vector2(0, SPRITE_HEIGHT_DIV_2);

            _smokeParticles = addParticleEmitter("settings/smoke_bomb_particles", Origin);
            // Smoke stays off until `fire` finds the damage boosted above base.
            _smokeParticles.Disable();

            _breathParticles = new List<ParticleEmitter>(5);
            
            _breathParticles.Add(addParticleEmitter("settings/smoke_dragons_breath_particles", particleOffset));
            _breathParticles.Add(addParticleEmitter("settings/smoke_dragons_breath_particles", particleOffset));
            _breathParticles.Add(addParticleEmitter("settings/smoke_dragons_breath_particles", particleOffset));
            _breathParticles.Add(addParticleEmitter("settings/smoke_dragons_breath_particles", particleOffset));
            _breathParticles.Add(addParticleEmitter("settings/fire_dragons_breath_particles", particleOffset));
            // All five breath emitters start off; `activateDragonsBreathParticleEmitters` restarts
            // them together.
            deactivateDragonsBreathParticleEmitters();

             _twinkleParticles = new List<ParticleEmitter>(3);
             Vector2 twinklePosition = new Vector2(SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT_DIV_2);
             Rectangle emissionRectangle = new Rectangle(0, 0, SPRITE_WIDTH, SPRITE_HEIGHT);
            // Twinkle emitters use area emission, scattering particles over the full 32×32 sprite
            // rectangle.
            _twinkleParticles.Add(addParticleEmitter("settings/twinkle_particles", twinklePosition, emissionRectangle));
            _twinkleParticles.Add(addParticleEmitter("settings/twinkle_particles", twinklePosition, emissionRectangle));
            _twinkleParticles.Add(addParticleEmitter("settings/twinkle_particles", twinklePosition, emissionRectangle));
            deactivateTwinkleParticleEmitters();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            //Define bomb bounding box; used for collisions.
            _collisionBox = new Rectangle((int)Position.X,
                                          (int)Position.Y,
                                          SPRITE_WIDTH,
                                          SPRITE_HEIGHT
                                          );

            // A target that is hit sets the bomb off itself, so only a bomb still alive explodes
            // here (off screen or on the ground).
            if (Engine.Background.hasCollided(this) && IsAlive)
            {
                // `doCollision` sets `IsAlive` false, so the alive check keeps this from firing
                // again on later frames while the bomb still overlaps the background.
                doCollision(CollisionExplosion.GROUND);
            }

            // Lights follow the bomb every frame, whether or not they are currently in the scene.
            _orangeLight.Position = Position;
            _blueLight.Position   = Position;

            base.Update(gameTime);
        }

        /// <summary>
        /// Detaches from any target first, so a dead bomb gets no further death notifications. It
        /// then triggers the explosion and hides and disables the bomb. Each light is removed from
        /// the scene only if active, matching `fire`/`fireAt`, which add a light to the scene only
        /// when they activate it.
        /// </summary>
        public void doCollision(CollisionExplosion ce)
        {
            Target(null);

            Engine.setOffExplosion(this, ce);

            IsAlive = false;
            Enabled = false;
            Visible = false;

            _overrideDamage = 0;

            OverrideTexture(null);

             if ( _orangeLight.Active == true )
            {
                Engine.removeSceneLight(_orangeLight);
            }
            _orangeLight.Active = false;
            if ( _blueLight.Active == true )
            {
                Engine.removeSceneLight(_blueLight);
            }
            _blueLight.Active = false;

            _orangeLight.Active = false;

            _smokeParticles.Disable();            
            deactivateDragonsBreathParticleEmitters();
            deactivateTwinkleParticleEmitters();
        }

        /// <summary>
        /// With gravity, Y speed grows by `SCALE_FACTOR` × frame seconds; at 1/60 s that adds
        /// `SCALE_FACTOR`/60 per frame. Without gravity and with a target, a unit vector toward the
        /// target, scaled the same way, is added to the current velocity, so the path bends
        /// gradually instead of snapping. In both cases `Rotation` is taken from atan2 so the
        /// sprite faces its travel direction.
        /// </summary>
        public override void determineVelocity(GameTime gt)
        {
            if (_gravityAffected)
            {
                Vector2 vel = Velocity;

                vel = vel + new Vector2(0, SCALE_FACTOR * (float)gt.ElapsedGameTime.TotalSeconds);
                Velocity = vel;
                Rotation = (float)Math.Atan2(vel.Y, vel.X);
            }
            else
            {
                //If bomb has been fired, then has a target.
                if (_target != null)
                {
                    Vector2 vel = Velocity;

                    //Maintain original velocty, but readjust angle.
                    Vector2 colPos = _target.Position - _target.Origin;

                    Vector2 diff = new Vector2( colPos.X - Position.X, colPos.Y - Position.Y );
                    diff.Normalize();

                    diff *= SCALE_FACTOR * (float)gt.ElapsedGameTime.TotalSeconds;

                    vel += diff;
                    Velocity = vel;

                    Rotation = (float)Math.Atan2(vel.Y, vel.X);
                }
            }
        }

        /// <summary>
        /// Spawns at the given position offset by (+85, +32) and starts falling at `SCALE_FACTOR`.
        /// Smoke and the orange light come on only when `Damage()` exceeds the base: with no
        /// override and modifier 1.0, 10 is not above 10, so neither appears.
        /// </summary>
        internal void fire(Vector2 position)
        {
            IsAlive = true;
            Position = new Vector2(position.X + 85, position.Y + 32);

            Visible = true;
            Enabled = true;
            _gravityAffected = true;

            Velocity = new Vector2(0, SCALE_FACTOR);
            Rotation = (float)Math.Atan2(Velocity.Y, Velocity.X);

            this.Origin = new Vector2(SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT_DIV_2);
            
            _smokeParticles.Disable();

            if (Damage() > _damage)
            {
                _smokeParticles.reset();
                _orangeLight.Active = true;
                Engine.addSceneLight(_orangeLight);
            }

            setSourceRectangle(SPRITE_WIDTH, SPRITE_HEIGHT);
        }

        /// <summary>
        /// Same launch as the other overload, except the caller supplies the starting velocity.
        /// </summary>
        internal void fire(Vector2 position, Vector2 vel)
        {
            IsAlive = true;
            Position = new Vector2(position.X + 85, position.Y + 32);

            Visible = true;
            Enabled = true;
            _gravityAffected = true;

            Velocity = vel;
            Rotation = (float)Math.Atan2(vel.Y, vel.X);

            this.Origin = new Vector2( SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT_DIV_2 );

            _smokeParticles.Disable();

            if ( Damage() > _damage )
            {
                _smokeParticles.reset();
                _orangeLight.Active = true;
                Engine.addSceneLight( _orangeLight );
            }

            setSourceRectangle(SPRITE_WIDTH, SPRITE_HEIGHT);
        }

        /// <summary>
        /// Advances the spin animation only while alive and not showing an override texture;
        /// otherwise the current frame holds.
        /// </summary>
        public override void updateSourceRectangle(GameTime gt)
        {
            if (IsAlive == true)
            {
                if ( hasOverrideTexture() == false )
                {
                    incrementSpriteColumn( gt,
                                           Engine.Settings.BombSpinFrames,
                                           Engine.Settings.AnimationGapBetweenFrame
                                         );
                    setSourceRectangle( SPRITE_WIDTH, SPRITE_HEIGHT );
                }
            }
        }

        internal bool hasCollided(Rectangle rectangle)
        {
            bool collisionResult = false;

            // The `ref`/`out` overload of `Intersects` writes its result into `collisionResult`,
            // leaving `false` if there is no overlap.
            _collisionBox.Intersects(ref rectangle, out collisionResult);

            return (collisionResult);
        }

        /// <summary>
        /// Red only when the dragon modifier raises damage above base; any override, however large,
        /// keeps the default white.
        /// </summary>
        public override Color getColour()
        {
            if ( _overrideDamage > 0 )
            {
                return(Color.White); // the colour white means no change to colour.
            }
            else if ( Damage() > _damage )
            {
                return(Color.Red);
            }
            return(Color.White);
        }
        internal void overrideDamage( int damage )
        {
            _overrideDamage = damage;
        }

        /// <summary>
        /// Homing launch with no gravity. The initial direction runs from the unadjusted `position`
        /// argument to the target's `Position` minus `Origin`, scaled to speed 38.4. For example,
        /// `position` (100, 100) and target point (200, 100) give velocity (38.4, 0). The blue
        /// light is added to the scene for the flight.
        /// </summary>
        internal void fireAt(Vector2 position, Actor targetActor)
        {
            IsAlive     = true;
            Position    = new Vector2(position.X + 85, position.Y + 32);

            Visible     = true;
            Enabled     = true;
            _gravityAffected = false;

            Vector2 colPos    = targetActor.Position - targetActor.Origin;
            Vector2 vel = new Vector2(colPos.X - position.X, colPos.Y - position.Y);
            vel.Normalize();
            vel = vel * 38.4f;

            Velocity = vel;

            Rotation = (float)Math.Atan2(vel.Y, vel.X);

            this.Origin = new Vector2(SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT_DIV_2);

            Target(targetActor);

            _blueLight.Active = true;
            Engine.addSceneLight(_blueLight);
        }

        /// <summary>
        /// Unregisters from the old target before registering with the new one, so the bomb
        /// observes at most one actor; passing null just unregisters.
        /// </summary>
        private void Target(Actor a)
        {
            if (_target != null)
            {
                _target.removeObserver(this);
            }

            _target = a;

            if (_target != null)
            {
                _target.addObserver(this);
            }
        }
        /// <summary>
        /// If the followed target dies, the bomb stops homing. Y speed is set to `SCALE_FACTOR` and
        /// X speed is kept; because gravity stays off, `determineVelocity` then leaves this
        /// velocity unchanged.
        /// </summary>
        protected override void actorBecomeDead(Actor a)
        {
            if ( _target == a )
            {
                _target = null;

                Vector2 vel = Velocity;
                vel.Y = SCALE_FACTOR;
                Velocity = vel;
            }
        }
        /// <summary>
        /// Drops references and empties the breath list before calling `Dispose()`.
        /// </summary>
        void IDisposable.Dispose()
        {
            _dragon           = null;
            _blueLight        = null;
            _orangeLight      = null;
            _breathParticles.Clear();
            _smokeParticles   = null;

            Dispose();
        }

        /// <summary>
        /// `reset` kills each emitter's live particles and re-enables it, so activation always
        /// restarts from an initial burst.
        /// </summary>
        internal void activateDragonsBreathParticleEmitters()
        {
            foreach( ParticleEmitter pe in _breathParticles )
            {
                pe.reset();
            }
        }
        internal void activateTwinkleParticleEmitters()
        {
            foreach ( ParticleEmitter pe in _twinkleParticles )
            {
                pe.reset();
            }
        }
        internal void deactivateDragonsBreathParticleEmitters()
        {
            foreach ( ParticleEmitter pe in _breathParticles )
            {
                pe.Disable();
            }
        }
        internal void deactivateTwinkleParticleEmitters()
        {
            foreach ( ParticleEmitter pe in _twinkleParticles )
            {
                pe.Disable();
            }
        }
    }
}
