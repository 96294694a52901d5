/*
 * Provides a process-wide cache of shader effects loaded through the game's content manager.
 * CreateInstance must run before Instance returns anything but null. effect() loads a name on
 * first request and serves it from the dictionary afterwards, and removeReference evicts an entry.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FlapSettings;

namespace Flap
{
    public class EffectManager
    {
        GlobalSettings _globalSettings;
        FlapGame _engine;
        static EffectManager _instance;
        Dictionary<string, Effect> _effect;

        public static EffectManager Instance()
        {
            return _instance;
        }

        public static void CreateInstance(FlapGame engine)
        {
            _instance = new EffectManager(engine);
        }

        private EffectManager(FlapGame engine)
        {
            _engine = engine;
            _globalSettings = engine.Settings;
            _effect = new Dictionary<string, Effect>(10);
        }

        private void addEffect(string name)
        {
            try
            {
                _effect.Add(name, _engine.Content.Load<Effect>(name));
            }
            catch (ContentLoadException)
            {

            }
        }

        public Effect effect(string name)
        {
            if (!_effect.ContainsKey(name))
            {
                addEffect(name);
            }
            return _effect[name];
        }

        /// <summary>
        /// After eviction, the next effect() call for this key goes through Content.Load again.
        /// </summary>
        internal void removeReference(string key)
        {
            _effect.Remove(key);
        }
    }
}
