/*
 * Fires arrows at random from a fixed offset on some parent object, and can draw a launcher sprite
 * that swivels to track the dragon. Each frame the owner passes its base position into Update and,
 * when wantsRender is true, into Render. Update aims the launcher every frame. Once per tenth of a
 * second of game time it calls checkAndFire, which rolls a random number and hands a configured
 * ArrowState to the engine's fireArrow. The two convert methods map the settings enums onto
 * Arrow's own enums.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Flap
{
    public class ArrowPort
    {
        FlapGame _engine;
        /// <summary>
        /// Probability of firing per check, not per second. Both constructors divide the per-second
        /// figure by ten because a check runs every 0.1 s, so 0.5 per second becomes 0.05 per
        /// check.
        /// </summary>
        float _chance;
        Vector2 _offset = Vector2.Zero;
        Arrow.FlamingState _flaming;
        Arrow.GravityAffected _gravity;
        Texture2D _overrideTexture;
        Texture2D _pointingTexture;
        bool _ignoreShield;
        Vector2 _origin = Vector2.Zero;
        float _rotation;
        /// <summary>
        /// Game time after which the next fire roll may happen. Starting at zero lets the first
        /// roll run on the first Update with positive game time.
        /// </summary>
        TimeSpan _nextFireCheckTime = TimeSpan.Zero;
        /// <summary>
        /// Sound name played on each shot; an empty string silences firing. The settings
        /// constructor replaces this default with the configured name.
        /// </summary>
        String _fireSound = "bow_fire";

        public ArrowPort(FlapGame engine, Vector2 offset, float chancePerSecond, 
            Arrow.FlamingState flaming, Arrow.GravityAffected gravity)
        {
            _engine = engine;
            _offset = offset;
            _chance = chancePerSecond/10.0f;
            _flaming = flaming;
            _gravity = gravity;
        }

        public ArrowPort(FlapGame engine, FlapSettings.BuildingSettings.ArrowPortSettings aps)
        {
            _engine = engine;
            _offset = aps.Offset;
            _chance = aps.chanceArrow/10.0f;
            _flaming = convertFlamingType(aps.Flaming);
            _gravity = convertGravityType(aps.Gravity);

            // An empty texture name leaves the field null, so arrows keep their default look and
            // no launcher is drawn.
            if (aps.ArrowTexture.Length > 0)
            {
                _overrideTexture = TextureManager.Instance().texture(aps.ArrowTexture);
            } 

            // Setting a pointing texture makes wantsRender true. It must be assigned before
            // pointAtDragon, which reads its height.
            if (aps.PointingTexture.Length > 0)
            {
                _pointingTexture = TextureManager.Instance().texture(aps.PointingTexture);
                pointAtDragon();
            }

            _ignoreShield = aps.IgnoreShield;
            _fireSound = aps.FireSound;
        }

        /// <summary>
        /// Callers should test this before Render, because Render draws _pointingTexture without a
        /// null check.
        /// </summary>
        public bool wantsRender()
        {
            return _pointingTexture != null;
        }

        private Arrow.GravityAffected convertGravityType(FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected gravityAffected)
        {
            // Any settings value other than the two matched cases maps to FALLS_TO_EARTH.
            Arrow.GravityAffected result = Arrow.GravityAffected.FALLS_TO_EARTH;
            switch (gravityAffected)
            {
                case FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected.IGNORE_GRAVITY:
                    result = Arrow.GravityAffected.IGNORE_GRAVITY;
                    break;
                case FlapSettings.BuildingSettings.ArrowPortSettings.GravityAffected.HOMING:
                    result = Arrow.GravityAffected.HOMING;
                    break;
            }
            return result;
        }

        private Arrow.FlamingState convertFlamingType(FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState flamingState)
        {
            // Any settings value not matched below maps to EXTINGUISHED.
            Arrow.FlamingState result = Arrow.FlamingState.EXTINGUISHED;
            switch (flamingState)
            {
                case FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState.FIREBALL:
                    result = Arrow.FlamingState.FIREBALL;
                    break;
                case FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState.FLAMING:
                    result = Arrow.FlamingState.FLAMING;
                    break;
                case FlapSettings.BuildingSettings.ArrowPortSettings.FlamingState.LIGHTNING:
                    result = Arrow.FlamingState.LIGHTNING;
                    break;
            }
            return result;
        }

        public void Update(GameTime gt, Vector2 baseposition)
        {
            // Aiming runs every frame, outside the fire throttle, so the launcher follows the
            // dragon smoothly. Atan2 gives the angle in radians from the fire point to the dragon.
            if (_pointingTexture != null)
            {
                Vector2 placetofire = baseposition + _offset;
                float angle = (float)Math.Atan2(_engine.Dragon.Position.Y - placetofire.Y, _engine.Dragon.Position.X - placetofire.X);
                _rotation = angle;
            }

            // Throttle: the roll happens at most once per 0.1 s of game time, which keeps the
            // firing rate independent of frame rate.
            if (gt.TotalGameTime > _nextFireCheckTime)
            { 
                checkAndFire(baseposition);
                _nextFireCheckTime = gt.TotalGameTime + TimeSpan.FromSeconds(0.1f);
            }
        }

        internal void pointAtDragon()
        {
            // Puts the pivot at the texture's left edge, halfway up, so the sprite swings about
            // the fire point and extends toward its target.
            _origin = new Vector2(0, _pointingTexture.Height / 2);
        }

        public void Render(SpriteBatch sp, Vector2 basePosition)
        {
            sp.Draw(_pointingTexture, basePosition + _offset, null,
                Color.White, _rotation,
                _origin,
                1.0f, SpriteEffects.None, 0);
        }

        private void checkAndFire(Vector2 baseposition)
        {
            // NextDouble returns a value in [0,1), so a per-check chance of 0.05 fires on about
            // one roll in twenty.
            if (_engine.random().NextDouble() < _chance)
            {
                Arrow.ArrowState state = new Arrow.ArrowState() {Flaming = _flaming, Gravity = _gravity,
                    IgnoreShield = _ignoreShield, OverrideTexture = _overrideTexture, SpeedFactor = 0};
                _engine.fireArrow(baseposition + _offset, state);
                if (_fireSound.Length > 0)
                {
                    SoundManager.Instance().PlaySound(_fireSound);
                }
            }
        }

        internal void offset(Vector2 offset)
        {
            _offset = offset;
        }

        /// <summary>
        /// Drops references. Update and checkAndFire dereference _engine, so the port must not be
        /// updated after this call.
        /// </summary>
        internal void Dispose()
        {
            _engine = null;
            _overrideTexture = null;
            _pointingTexture = null;
        }
    }
}
