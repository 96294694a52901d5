/*
 * ManaComparer sorts actors by ManaValue, highest first. GroundExplosion is a reusable explosion
 * actor. Its constructor sets up two particle emitters anchored at the bottom centre of a 64x80
 * frame, plus a light. fire revives it at a position, rewinds the animation and emitters and adds
 * the light to the scene. updateSourceRectangle advances the frames, and when the animation ends
 * it hides and disables the actor and removes the light, so fire can be called again.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Flap
{
    public class ManaComparer : IComparer<Actor>
    {
        public int Compare(Actor x, Actor y)
        {
            // Compares y to x to reverse the order: actors with mana 5 and 2 give Compare(2, 5) <
            // 0, so the 5 sorts first.
            return Comparer<int>.Default.Compare(y.ManaValue, x.ManaValue);
        }
    }

    // for when ground explosions are desired
    public class GroundExplosion : Actor, IDisposable
    {
        private Light _light = null;

        private const int SPRITE_WIDTH = 64;
        private const int SPRITE_WIDTH_DIV_2 = SPRITE_WIDTH / 2;
        public const int SPRITE_HEIGHT = 80;

        public GroundExplosion(FlapGame game, int hp, string texturePath, Vector2 pos, SpriteBatch sp)
            : base(game, hp, texturePath, pos, sp, false)
        {
            // Offset (32, 80) puts both emitters at the bottom centre of the sprite frame.
            addParticleEmitter("settings/ground_explosion_particles", new Vector2(SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT));
            addParticleEmitter("settings/smoke_explosion_particles", new Vector2(SPRITE_WIDTH_DIV_2, SPRITE_HEIGHT));

            _light = Light.createLight(game, "settings/lights/ground_explosion");
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void determineVelocity(GameTime gt)
        {
            //noop
        }

        internal void fire(Vector2 position)
        {
            // Resets all animation and visibility state so a finished explosion can be fired
            // again.
            IsAlive = true;
            Position = new Vector2(position.X, position.Y);
            Visible = true;
            Enabled = true;
            SpriteColumn = 0;
            // Drawn after buildings, which use DrawOrder 5.
            DrawOrder = 1000;
            resetParticleEmitters();
            _light.Active = true;
            _light.Position = Position;
            Engine.addSceneLight(_light);

        }

        public override void updateSourceRectangle(GameTime gt)
        {
            // Once incrementSpriteColumn returns true for the configured frame count and gap, the
            // explosion ends and its light leaves the scene.
            if (IsAlive == true && incrementSpriteColumn(gt, Engine.Settings.GroundExplosionFrames, Engine.Settings.AnimationGapBetweenFrame))
            {
                SpriteColumn = 0;
                IsAlive = false;
                Visible = false;
                Enabled = false; // THIS LINE IS VERY IMPORTANT!!
                _light.Active = false;
                Engine.removeSceneLight(_light);
            }

            setSourceRectangle(SPRITE_WIDTH, SPRITE_HEIGHT);
        }

        /// <summary>
        /// Left empty so that visibility is changed only by fire and the end of the animation.
        /// </summary>
        protected override void updateVisibility()
        {
            // noop
        }

        /// <summary>
        /// Reached only through an IDisposable reference; it drops the light before the ordinary
        /// Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            _light = null;
            Dispose();
        }

    }
}
