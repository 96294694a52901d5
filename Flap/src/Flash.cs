/*
 * Plays a one-shot burst sprite that spins, grows and fades from a random opaque colour to
 * transparent white. The sprite is drawn through a refraction shader fed by a scrolling waterfall
 * displacement texture. fire() resets and shows it at a position. Each determineVelocity call then
 * advances rotation and scale instead of setting a velocity. updateVisibility retires the flash
 * once the rotation passes pi, at which point it also removes any scene light attached with
 * addLight.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Flap
{
    public class Flash : Actor, IDisposable
    {
        const int SPRITE_WIDTH = 32;
        public const int SPRITE_HEIGHT = 32;

        SpriteBatch _spriteBatch;
        Effect _effect;
        float _rotation;

        Color _startColour;
        Color _endColour;
        float _scale = 0.5f;
        Light _light;
        FlapGame _engine;

        public Flash(FlapGame game, int hp, string texturePath, Vector2 pos, SpriteBatch sp)
            : base(game, hp, texturePath, pos, sp, false)
        {
            _engine = game;
            _spriteBatch = sp;
        }

        public override void Initialize()
        {
            this.Origin = new Vector2(SPRITE_WIDTH / 2, SPRITE_HEIGHT / 2);
            _effect = EffectManager.Instance().effect("effects/refraction");
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }

        /// <summary>
        /// Returns a point on the unit circle whose angle grows with total game time. At speed 0.1,
        /// one full turn takes 2π/0.1, about 63 seconds.
        /// </summary>
        static Vector2 MoveInCircle(GameTime gameTime, float speed)
        {
            // Work out how far around the circle to be.
            double time = gameTime.TotalGameTime.TotalSeconds * speed;

            // Convert from this angle into an X,Y position on screen.
            float x = (float)Math.Cos(time);
            float y = (float)Math.Sin(time);

            return new Vector2(x, y);
        }

        public override void Draw(GameTime gameTime)
        {
            if (!_engine.IsDisplayingMenu())
            {
                // Immediate sort mode makes each Draw go out at once, so the effect pass applied
                // below is still bound when the sprite renders.
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                // Binds the displacement texture to sampler slot 1; slot 0 holds the sprite
                // texture itself.
                _engine.GraphicsDevice.Textures[1] = TextureManager.Instance().texture("textures/waterfall");
                _effect.Parameters["DisplacementScroll"].SetValue(MoveInCircle(gameTime, 0.1f));

                _effect.CurrentTechnique.Passes[0].Apply();

                // The lerp amount is rotation/π, which runs from 0 at fire() to 1 when the flash
                // ends. The colour therefore moves from the random start colour to transparent
                // white.
                _spriteBatch.Draw(Texture2d,
                    Position,
                    SourceRectangle,
                    Color.Lerp(_startColour, _endColour, _rotation / MathHelper.Pi), _rotation,
                    Origin,
                    _scale,
                    SpriteEffects.None,
                    0);
                _spriteBatch.End();
            }
        }

        /// <summary>
        /// Grows the flash instead of moving it. Without emitters, 0.2 per call passes π after 16
        /// calls, with scale near 2.9. With emitters, 0.02 per call takes about 158 calls, with
        /// scale near 2.87.
        /// </summary>
        public override void determineVelocity(GameTime gt)
        {
            if (this.hasParticleEmitters())
            {
                _rotation += 0.02f;
                _scale += 0.015f;
            }
            else
            {
                _rotation += 0.2f;
                _scale += 0.15f;
            }
        }

        internal void fire(Vector2 position)
        {
            this.IsAlive = true;
            this.Position = new Vector2(position.X, position.Y);
            this.Visible = true;
            this.Enabled = true;
            _scale = 0.5f;
            _rotation = 0.0f;

            // Random red, green and blue in [0,1) with full alpha, so each burst starts in a
            // different colour.
            _startColour = new Color(
                (float)Engine.random().NextDouble(),
                (float)Engine.random().NextDouble(), 
                (float)Engine.random().NextDouble(),
                1.0f);
            _endColour = new Color(255, 255, 255, 0);
            this.DrawOrder = 1000;
        }

        protected override void updateVisibility()
        {
            // π matches the divisor in Draw, so the flash is hidden exactly when its fade reaches
            // fully transparent.
            if (_rotation > MathHelper.Pi)
            {
                this.Visible = false;
                this.Enabled = false;
                this.IsAlive = false;
                this.destroyParticleEmitters();
                if (_light != null)
                {
                    _engine.removeSceneLight(_light);
                }
                _light = null;
            }
        }

        /// <summary>
        /// Registers the light with the engine and places it at the flash's current position.
        /// updateVisibility removes it again when the flash ends.
        /// </summary>
        internal void addLight(Light light)
        {
            _light = light;
            _engine.addSceneLight(light);
            _light.Position = this.Position;
        }

        /// <summary>
        /// Clears the references this class holds, then calls the class's public Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            _light = null;
            _engine = null;
            _spriteBatch = null;
            this.Dispose();
        }
    }
}
