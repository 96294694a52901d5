/*
 * Draws a texture spun about its origin at a fixed angular rate, with a matching normal map bound
 * for an optional effect. Settings loaded through the content pipeline supply the start angle,
 * rate, texture name, origin and offset. Update advances the angle, and Render draws at it.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Content;
using FlapSettings;

namespace Flap
{
    /// <summary>
    /// Sprite that rotates at a constant angular speed.
    /// </summary>
    public class RotatingAnimation : IDisposable
    {
        private Vector2 _origin;
        FlapGame _engine;
        TimeSpan _lastEmitTime = TimeSpan.Zero;
        TimeSpan _nextEmitTime = TimeSpan.Zero;
        RotatingAnimationSettings _settings;
        float _theta;
        Texture2D _texture;
        Texture2D _normalMapTexture;

        public float Theta
        {
            get { return _theta; }
            set { _theta = value; }
        }

        // initialise rotation
        public RotatingAnimation(FlapGame engine, ContentManager con, string definition)
        {
            _engine = engine;
            // Settings must load first, since the texture name and origin come from them.
            _settings = con.Load<RotatingAnimationSettings>(definition);
            _theta = _settings.Theta;
            _texture = TextureManager.Instance().texture(_settings.Texture);
            _normalMapTexture = TextureManager.Instance().normalMapTexture(_settings.Texture);
            _origin = _settings.Origin;
        }

        // update state of animation using theta/omega
        public void Update(GameTime gt)
        {
            // The angle advances by Omega per second whatever the frame rate, e.g. Omega 2 over a
            // 0.5-second frame adds 1 radian; it is never wrapped.
            _theta += (float)gt.ElapsedGameTime.TotalSeconds * _settings.Omega;
        }

        // draw image using refraction;
        public void Render(SpriteBatch sp, Vector2 basePosition, Effect effect)
        {
            // Immediate, so the effect applied below is the one the sprite is drawn with.
            sp.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            // Slot 1 carries the normal map for the effect, while the sprite itself is sampled
            // from slot 0.
            _engine.GraphicsDevice.Textures[1] = _normalMapTexture;
            if (effect != null)
            {
                // Applying the pass after Begin replaces the default sprite shader for the draw
                // below.
                effect.CurrentTechnique.Passes[0].Apply();
            }
            sp.Draw(_texture, basePosition + _settings.Offset, null, Color.White,
                _theta, _origin, 1f, SpriteEffects.None, 0);
            sp.End();
        }

        public void Dispose()
        {
            _engine = null;
            _texture = null;
            _normalMapTexture = null;
        }

    }
}
