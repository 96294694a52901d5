using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FlapSettings;

namespace Flap
{
    /// <summary>
    /// Per-game texture cache keyed by content path; textures are loaded once and reused until
    /// removed or disposed.
    /// </summary>
    public class TextureManager : IDisposable
    {
        static TextureManager _instance;
        Dictionary<string, Texture2D> _texture;
        GlobalSettings _globalSettings;
        FlapGame _engine;

        public static TextureManager Instance()
        {
            return _instance;
        }
        
        /// <summary>
        /// Must run before Instance() is used, otherwise Instance() returns null.
        /// </summary>
        public static void CreateInstance(FlapGame engine)
        {
            _instance = new TextureManager(engine);
        }

        private TextureManager(FlapGame engine)
        {
            _engine = engine;
            _globalSettings = engine.Settings;
            _texture = new Dictionary<string, Texture2D>(100);
        }

        private void addTexture(string name)
        {
            try
            {
                _texture.Add(name, _engine.Content.Load<Texture2D>(name));
            }
            catch (ContentLoadException)
            {
                // this is fine, we will just use another texture
            }
        }

        /// <summary>
        /// Gets the standard texture;
        /// </summary>
        /// <param name="name">name of the texture</param>
        /// <returns></returns>
        public Texture2D texture(string name)
        {
            if (!_texture.ContainsKey(name))
            {
                addTexture(name);
            }
            // If the load failed in addTexture nothing was cached, so this indexer throws
            // KeyNotFoundException for a missing asset.
            return _texture[name];
        }

        internal void removeReference(string key)
        {
            // Unloads the shared texture from the content manager too, so a later request loads it
            // afresh; any other holder of the same key is left with a disposed texture.
            _engine.Content.UnloadAsset(key);
            _texture.Remove(key);
        }

        /// <summary>
        /// Construct normal map
        /// </summary>
        /// <param name="texturePath"></param>
        /// <returns></returns>
        public Texture2D normalMapTexture(string texturePath)
        {
            texturePath = texturePath + "_depthmap";
            if (!_texture.ContainsKey(texturePath))
            {
                // Unlike texture(), a missing depth map is cached as a null entry, so callers must
                // handle a null texture and the load is not retried.
                addSafeTexture(texturePath);
            }
            return _texture[texturePath];
        }

        /// <summary>
        /// Handle no normal map for this texture
        /// </summary>
        /// <param name="name"></param>
        private void addSafeTexture(string name)
        {
            Texture2D texture = null;
            try
            {
                texture = _engine.Content.Load<Texture2D>(name);
            }
            catch
            {
                // doesnt matter
            }
            _texture.Add(name, texture);
        }

        public void Dispose()
        {
            _engine = null;
            // Null entries come from addSafeTexture and are skipped.
            foreach (KeyValuePair<string, Texture2D> pair in _texture)
            {
                if (pair.Value != null)
                {
                    pair.Value.Dispose();
                }
            }
            _texture.Clear();
        }
    }
}
