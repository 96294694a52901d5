/*
 * A building is a destructible scenery actor that takes bomb hits. Its hit points come from its
 * settings, and the last level range that matches the background's current level overrides them.
 * While the background scrolls, it moves at the background's building scroll speed. A positive
 * starting shield absorbs whole bomb hits in hasCollided, and Update then refills it one point
 * every quarter second, restarting the twinkle emitter once it turns positive again. When hit
 * points run out, becomeDead takes the building out of the game components and the background,
 * drops mana and tells its bonus section. A building starts hidden and may invoke a background
 * method, bound by reflection, when it first becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using FlapSettings;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Flap
{
    public class Building : Actor
    {
        /// <summary>
        /// Parameterless method invoked on Engine.Background whenever this building becomes
        /// visible; null means nothing is called.
        /// </summary>
        private MethodInfo _visibleMethod = null;
        private bool _invulnerable = false;
        private Background.BonusSection _bonusSection = null;
        /// <summary>
        /// Can go below zero, because a hit larger than the remaining shield is absorbed whole.
        /// </summary>
        int _shieldRemaining;
        bool _shieldRegenerates;
        TimeSpan _nextUpdateTime;
        ParticleEmitter _twinklePE;

        FlapSettings.BuildingSettings _settings = null;

        public MethodInfo OnBecomeVisibleMethod
        {
            get { return _visibleMethod; }
            set { _visibleMethod = value; }
        }

        public int ShieldRemaining
        {
            get { return _shieldRemaining; }
        }

        /// <summary>
        /// Determine the value of hit points from the Building settings. It applies any level settings to that value if appropriate
        /// </summary>
        /// <param name="game"></param>
        /// <param name="bs"></param>
        /// <returns></returns>
        static int getHitpoints(FlapGame game, BuildingSettings bs)
        {
            // Every range is checked and the last match wins: with base 10 and ranges [1-3]→20
            // then [2-5]→30, level 2 yields 30 and level 7 keeps 10.
            int hp = bs.Hitpoints;

            foreach (BuildingSettings.LevelRangeSettings set in bs.LevelSettings)
            {
                if (game.Background.Level >= set.MinApplyLevel && game.Background.Level <= set.MaxApplyLevel)
                {
                    hp = set.Hitpoints;
                }
            }
            return hp;
        }

        public Building(FlapGame game,
            Texture2D texture,
            Texture2D normalMapTexture,
            Vector2 pos,
            SpriteBatch sp,
            FlapSettings.BuildingSettings bs)
            : base(game, getHitpoints(game, bs), texture, normalMapTexture, pos, null, sp, true)
        {
            _settings = bs;
            DrawOrder = 5;
            _invulnerable = bs.Invulnerable;
            _shieldRemaining = bs.ShieldPower;
            // Decided once here: only buildings that start with a positive shield ever regenerate
            // or get a twinkle emitter.
            _shieldRegenerates = _shieldRemaining > 0;

            if(_shieldRegenerates)
            {
                _twinklePE = addParticleEmitter("settings/twinkle_particles", Vector2.Zero, SourceRectangle);
            }

            _nextUpdateTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Allows the game component to initialise
        /// </summary>
        public override void Initialize()
        {
            Visible = false; // buildings only become visible when in the visible set of the background image
            base.Initialize();
        }

        protected override void Dispose(bool disposing)
        {
            removeTwinkleEmitter();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The force the background exerts on the dragon to move it to the left during a loop is also felt by the buildings!
        /// </summary>
        /// <param name="gt"></param>
        public override void determineVelocity(GameTime gt)
        {
            if (Engine.Background.ScrollingActive)
            {
                // Buildings only move while the background scrolls, otherwise they stay put.
                _velocity = Engine.Background.CurrentBuildingScrollSpeed();
            } else
            {
                _velocity = Vector2.Zero;
            }
        }

        internal bool hasCollided(Bomb bomb)
        {
            bool collided = false;
            // Dead, hidden or invulnerable buildings ignore bombs; the hit box is Position plus
            // the current source rectangle size.
            if (IsAlive && Visible && !_invulnerable && bomb.hasCollided(new Rectangle((int)Position.X, (int)Position.Y, SourceRectangle.Width, SourceRectangle.Height)))
            {
                int attackPower = bomb.Damage();
                // The bomb explodes and true is returned even when the shield absorbs the whole
                // hit.
                bomb.doCollision(Bomb.CollisionExplosion.GROUND);
                collided = true;

                if (_shieldRemaining > 0)
                {
                    // The shield takes the full attack with no spill-over: shield 3 hit for 5
                    // leaves -2 and no hit-point loss.
                    _shieldRemaining -= attackPower;
                    incrementShieldFrames(attackPower);
                }
                else
                {
                    // Flash and hit-point damage happen only when the shield was already at zero
                    // or below before this hit.
                    Engine.setOffFlash(bomb.CollisionPosition());
                    updateHitPoints(attackPower);
                    if (!IsAlive)
                    {
                        bomb.Dragon.hasKilled(this);

                        if (_bonusSection != null)
                        {
                            _bonusSection.beenDestroyed(this);
                        }
                    }
                }
            }
            return collided;
        }

        private void removeTwinkleEmitter()
        {
            // Null check lets both Dispose and becomeDead call this without double-disposing the
            // emitter.
            if(_twinklePE != null)
            {
                _twinklePE.Disable();
                _twinklePE.Dispose();
                _twinklePE = null;
            }
        }

        public override void becomeDead()
        {
            base.becomeDead();

            removeTwinkleEmitter();

            Visible = false;
            Enabled = false;
            // Besides leaving the component list, the building is queued for removal from the
            // background.
            Engine.Components.Remove(this);
            Engine.Background.queueRemoveBuilding(this);

            // Mana is spawned only for positive values, at the building's position.
            if (ManaValue > 0)
            {
                Engine.Background.createManaSprite(Position, ManaValue, ManaSprite.ManaSpriteType.MANA);
            }

            if (_bonusSection != null)
            {
                _bonusSection.remove(this);
            }
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            if (Visible && _visibleMethod!=null)
            {
                // Runs only when Visible changes to true, with no arguments, so the bound
                // background method must be parameterless.
                _visibleMethod.Invoke(Engine.Background, new Object[0]);
            }
        }

        internal void inBonusSection(Background.BonusSection bonusSection)
        {
            _bonusSection = bonusSection;
        }

        public override Color getColour()
        {
            if (_bonusSection != null)
            {
                // Cyan marks buildings that belong to a bonus section.
                return Color.Cyan;
            }
            else
            {
                return base.getColour();
            }
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);


            // Captured before regeneration so the emitter reset below fires only on the step from
            // zero or below to positive.
            int preUpdateShield = _shieldRemaining;

            // One point per 0.25 s, capped at ShieldPower; since _nextUpdateTime starts at zero,
            // the first point arrives on the first eligible update. A shield of -2 needs three
            // ticks to reach 1.
            if (_shieldRegenerates && _shieldRemaining < _settings.ShieldPower && gameTime.TotalGameTime > _nextUpdateTime)
            {
                _shieldRemaining ++;
                _nextUpdateTime = gameTime.TotalGameTime + TimeSpan.FromSeconds(0.25);
                if(_shieldRemaining <= 0)
                {
                    // Keeps the twinkle off while the shield is still climbing back through zero
                    // or below.
                    _twinklePE.Disable();
                }
            }

            if(_shieldRemaining > 0 && preUpdateShield <= 0)
            {
                _twinklePE.reset();
            }
        }
    }
}
