/*
 * Models a reusable projectile. The constructor builds its lights and particle emitters once and
 * switches the emitters off. fire arms the arrow from an ArrowState, a start point and an aim
 * point, and doCollision disarms it so the same object can be fired again. Each frame, Update
 * moves both lights to the arrow and checks the dragon and the background for hits, while
 * determineVelocity applies straight, falling or homing flight and turns the sprite along its
 * velocity. Generator arrows ignore the dragon and, on striking the background, spawn a snake,
 * knight or gryphon before disarming. Damage combines the game difficulty with the flaming state.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FlapSettings;

namespace Flap
{
    public class Arrow : Actor
    {
        /// <summary>
        /// Sprite size in pixels; the halves give the rotation origin set by fire and the
        /// horizontal offset of the hit point in hasCollided.
        /// </summary>
        public const int SPRITE_WIDTH = 16;
        public const int SPRITE_WIDTH_DIV_2 = SPRITE_WIDTH / 2;
        public const int BASE_DAMAGE = 10;
        public const int SPRITE_HEIGHT = 16;
        public const int SPRITE_HEIGHT_DIV_2 = SPRITE_HEIGHT / 2;

        /// <summary>
        /// Copied from ArrowState by fire; FLAMING, FIREBALL and GENERATOR change damage and which
        /// emitters and lights start, while EXTINGUISHED and LIGHTNING leave damage at the
        /// difficulty scale and start no effects.
        /// </summary>
        public enum FlamingState
        {
            FLAMING,
            EXTINGUISHED,
            FIREBALL,
            LIGHTNING,
            GENERATOR
        }

        const int _damage = 10;
        /// <summary>
        /// Multiplier from the last ArrowState, applied by fire to a base speed of 384 units per
        /// second.
        /// </summary>
        float _speedFactor;

        FlamingState _flaming;

        /// <summary>
        /// Selects the per-frame velocity rule in determineVelocity: IGNORE_GRAVITY keeps the
        /// launch velocity, FALLS_TO_EARTH adds downward acceleration and HOMING steers toward the
        /// dragon.
        /// </summary>
        public enum GravityAffected
        {
            IGNORE_GRAVITY,
            FALLS_TO_EARTH,
            HOMING
        }
        GravityAffected _gravity;
        bool _ignoreShield;
        /// <summary>
        /// When this is non-null at a background hit, doGenerate spawns the object it describes;
        /// doCollision clears it so a reused arrow does not spawn again.
        /// </summary>
        BossSettings.ObjectGeneratorSettings _generator;

        /// <summary>
        /// The orange light marks a fireball and the green light a generator arrow; each is added
        /// to the scene only by fire and removed by doCollision.
        /// </summary>
        Light _greenLight;
        Light _orangeLight;
        ParticleEmitter _smokeEmitter;
        /// <summary>
        /// Restarted only for fireballs; a plain flaming arrow uses the smoke emitter alone.
        /// </summary>
        List<ParticleEmitter> _flamingEmitters;
        List<ParticleEmitter> _generatorEmitters;

        /// <summary>
        /// This method calculates the damage it will do dependent on the difficulty level
        /// </summary>
        /// <param name="engine"></param>
        /// <returns></returns>
        public static int HardnessScaledDamage(FlapGame engine)
        {
            // Easy halves the damage and Hard multiplies it by 1.5, while any other difficulty
            // keeps 1.0; the product is truncated, giving 5, 15 or 10.
            int damage = BASE_DAMAGE;
            float scale = 1.0f;
            switch (engine.Difficulty)
            {
                case Microsoft.Xna.Framework.GamerServices.GameDifficulty.Easy:
                    scale = 0.5f;
                    break;
                case Microsoft.Xna.Framework.GamerServices.GameDifficulty.Hard:
                    scale = 1.5f;
                    break;
            }
            damage = (int)(damage * scale);

            return damage;
        }

        /// <summary>
        /// Adds a flaming bonus to the difficulty scale before multiplying by BASE_DAMAGE, so the
        /// bonus itself is not scaled by difficulty: on Easy a fireball deals (0.5 + 2.0) × 10 =
        /// 25, on Hard it deals 35, a flaming arrow on Normal deals 25, and a generator arrow
        /// always deals 0.
        /// </summary>
        public int Damage()
        {
            int damage = BASE_DAMAGE;
            float scale = 1.0f;
            switch (Engine.Difficulty)
            {
                case Microsoft.Xna.Framework.GamerServices.GameDifficulty.Easy:
                    scale = 0.5f;
                    break;
                case Microsoft.Xna.Framework.GamerServices.GameDifficulty.Hard:
                    scale = 1.5f;
                    break;
            }

            switch (_flaming)
            {
                case FlamingState.FLAMING:
                    scale = scale + 1.5f;
                    break;
                case FlamingState.FIREBALL:
                    scale = scale + 2.0f;
                    break;
                case FlamingState.GENERATOR:
                    scale = 0;
                    break;
            }
            damage = (int)(damage * scale);
            return damage;
        }

        public FlamingState Flaming
        {
            get { return _flaming; }
        }


        public GravityAffected Gravity
        {
            get { return _gravity; }
            set { _gravity = value; }
        }
        
        public bool IgnoreShield 
        {
            get { return _ignoreShield; }
            set { _ignoreShield = value; } 
        }

        /// <summary>
        /// Bundle of launch settings that fire copies onto the arrow; Dispose only drops the
        /// texture reference.
        /// </summary>
        public class ArrowState : IDisposable
        {
            public FlamingState Flaming;
            public GravityAffected Gravity;
            public bool IgnoreShield;
            public Texture2D OverrideTexture;
            public float SpeedFactor;
            public BossSettings.ObjectGeneratorSettings Generator;

            public void Dispose()
            {
                OverrideTexture = null;
            }
        }

        public Arrow(FlapGame game,
                     int hp,
                     string texturePath,
                     Vector2 pos,
                     GravityAffected ga,
                     SpriteBatch sp)
            : base(game, hp, texturePath, pos, sp, false)
        {
            // fire replaces this velocity when the arrow is launched; DrawOrder 1000 draws arrows
            // after lower-ordered components such as snakes at 200.
            Velocity = new Vector2(0.0f, 10.0f);
            DrawOrder = 1000;
            // A new arrow starts with no fire state and, after disableParticleEmitters, with its
            // emitters switched off.
            _flaming = FlamingState.EXTINGUISHED;

            _gravity = ga;
            _greenLight = Light.createLight(game, "settings/lights/green_light");
            _orangeLight = Light.createLight(game, "settings/lights/orange_light");

            // Every emitter is created once here at zero offset and reused on each launch; fire
            // resets only the ones the flaming state needs.
            _smokeEmitter = addParticleEmitter("settings/flaming_arrow_particles", Vector2.Zero);

            _flamingEmitters = new List<ParticleEmitter>(2);
            _flamingEmitters.Add(addParticleEmitter("settings/fire_dragons_breath_particles", Vector2.Zero));
            _flamingEmitters.Add(addParticleEmitter("settings/fire_dragons_breath_particles", Vector2.Zero));

            _generatorEmitters = new List<ParticleEmitter>(2);
            _generatorEmitters.Add(addParticleEmitter("settings/generator_particles", Vector2.Zero));
            _generatorEmitters.Add(addParticleEmitter("settings/generator_particles", Vector2.Zero));
            _generatorEmitters.Add(addParticleEmitter("settings/spark_particles", Vector2.Zero));

            disableParticleEmitters();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Drops the references to the lights and emitters before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _greenLight = null;
            _orangeLight = null;
            _generatorEmitters.Clear();
            _flamingEmitters.Clear();
            _smokeEmitter = null;
            base.Dispose(disposing);
        }

        public override void Update(GameTime gameTime)
        {
            // The lights follow the arrow every frame, whether or not they are currently in the
            // scene.
            _orangeLight.Position = Position;
            _greenLight.Position = Position;

            // Generator arrows pass through the dragon and act only when they hit the background.
            if ( _flaming != FlamingState.GENERATOR &&
                 Engine.Dragon.hasCollided(this) )
            {
                doCollision();
            }

            if ( Engine.Background.hasCollided(this) )
            {
                // doGenerate must run before doCollision, because doCollision sets _generator to
                // null.
                if (_generator != null)
                {
                    doGenerate();
                }
                doCollision();
            }
            base.Update(gameTime);
        }

        private void doGenerate()
        {
            // The spawned object is pushed back inside the frame, then a flash with a purple light
            // goes off at the centre of its source rectangle: a thing at (100, 200) with a 64 by
            // 32 rectangle flashes at (132, 216).
            Actor thing = null;
            switch (_generator.Thing)
            {
                case BossSettings.ObjectGeneratorSettings.TypeOfThing.SNAKE:
                    thing = Engine.Background.createSnake(Position);
                    break;
                case BossSettings.ObjectGeneratorSettings.TypeOfThing.KNIGHT:
                    thing = Engine.Background.createKnight(Position, _generator.Mobile);
                    break;
                case BossSettings.ObjectGeneratorSettings.TypeOfThing.GRYPHON:
                    thing = Engine.Background.createGryphon(Position, _generator.GryphonRank);
                    break;
            }
            thing.checkAndConstrainPosition(); // constrain in frame

            this.Engine.setOffFlash(new Vector2( thing.Position.X + ((thing.SourceRectangle.Width) / 2), thing.Position.Y + ((thing.SourceRectangle.Height)/2)),
                                                    "settings/just_created_particles",
                                                    Light.createLight(Engine, "settings/lights/purple_light"));
            SoundManager.Instance().PlaySound("magic_birth");
        }

        /// <summary>
        /// Disarms the arrow and restores defaults for its next launch: falling gravity, no texture
        /// override, no shield bypass and no generator. Each light is removed from the scene only
        /// while active, which matches the lights that fire added.
        /// </summary>
        public void doCollision()
        {
            IsAlive = false;
            this.Enabled = false;
            this.Visible = false;
            _gravity = GravityAffected.FALLS_TO_EARTH;
            OverrideTexture(null);
            IgnoreShield = false;
            _generator = null;

            if ( _orangeLight.Active )
            {
                Engine.removeSceneLight(_orangeLight);
            }
            _orangeLight.Active = false;

            if ( _greenLight.Active )
            {
                Engine.removeSceneLight(_greenLight);
            }
            _greenLight.Active = false;
            disableParticleEmitters();
        }

        public override void determineVelocity(GameTime gt)
        {
            // FALLS_TO_EARTH adds 96 units per second squared, about 1.6 per frame at 60 frames
            // per second. HOMING adds a unit vector toward the dragon's position minus its origin,
            // scaled by 512 × elapsed seconds, with no cap on the resulting speed. IGNORE_GRAVITY
            // leaves the velocity unchanged.
            switch (_gravity)
            {
                case GravityAffected.FALLS_TO_EARTH:
                    _velocity.Y += 96.0f * (float)gt.ElapsedGameTime.TotalSeconds;
                    break;
                case GravityAffected.HOMING:
                    Vector2 target = Engine.Dragon.Position - Engine.Dragon.Origin;

                    Vector2 delta = new Vector2(target.X - this.Position.X,
                                                target.Y - this.Position.Y);

                    delta.Normalize();
                    delta *= 512.0f * (float)gt.ElapsedGameTime.TotalSeconds;

                    _velocity += delta;
                    break;
            }

            // The sprite always points along its current velocity.
            this.Rotation = (float)Math.Atan2(_velocity.Y, _velocity.X);
        }

        /// <summary>
        /// Tests a single point against the rectangle: Position offset by half the sprite width
        /// across and the full sprite height down. The comparisons are strict, so a point lying
        /// exactly on an edge does not count as a hit.
        /// </summary>
        internal bool hasCollided(Rectangle rectangle)
        {
            bool collided = false;
            int arrow_x = (int)Position.X + Arrow.SPRITE_WIDTH_DIV_2;
            int arrow_y = (int)Position.Y + Arrow.SPRITE_HEIGHT;

            collided = (arrow_x > rectangle.Left) &&
                       (arrow_x < rectangle.Right) &&
                       (arrow_y > rectangle.Top) &&
                       (arrow_y < rectangle.Bottom);
            return collided;
        }

        internal void fire(Vector2 start, Vector2 target, ArrowState state)
        {
            // Re-arms a disarmed arrow, taking visibility, gravity, texture, shield bypass and
            // generator from state.
            IsAlive = true;
            this.Enabled = true;
            this.Visible = true;
            Position = start;
            _gravity = state.Gravity;
            OverrideTexture(state.OverrideTexture);
            _ignoreShield = state.IgnoreShield;
            _generator = state.Generator;

            _speedFactor = state.SpeedFactor;
            float speed = 384.0f * _speedFactor;

            // Aim angle from start to target; for a target straight below start it is π/2, so with
            // a SpeedFactor of 1.5 the velocity becomes about (0, 576).
            float z = (float)Math.Atan2(target.Y - start.Y, target.X - start.X);
            this.Rotation = z;

            // Rotating about the sprite centre lets the arrow turn in place as its rotation
            // follows its velocity.
            this.Origin = new Vector2(SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT_DIV_2);

            // Initial speed is 384 units per second along the aim angle, scaled by _speedFactor.
            this.Velocity = new Vector2(speed * (float)Math.Cos(z),
                                        speed * (float)Math.Sin(z));

            _flaming = state.Flaming;

            // FLAMING and FIREBALL both restart the smoke, and only FIREBALL adds the flame
            // emitters and the orange light. GENERATOR restarts its own emitters and the green
            // light. Every other state starts no effects.
            switch ( _flaming )
            {
                case FlamingState.FLAMING:
                case FlamingState.FIREBALL:
                _smokeEmitter.reset();
                if ( _flaming == FlamingState.FIREBALL )
                {
                    foreach ( ParticleEmitter emitter in _flamingEmitters )
                    {
                        emitter.reset();
                    }
                    _orangeLight.Active = true;
                    _orangeLight.Position = Position;
                    Engine.addSceneLight(_orangeLight);
                }
                break;
                case FlamingState.GENERATOR:
                foreach ( ParticleEmitter emitter in _generatorEmitters )
                {
                    emitter.reset();
                }
                _greenLight.Active = true;
                _greenLight.Position = Position;
                Engine.addSceneLight(_greenLight);
                break;
            }
        }
    }
}
