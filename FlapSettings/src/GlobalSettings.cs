/*
 * Holds game-wide tuning values: lives, mana, a powerup speed boost, autofire and menu intervals,
 * animation frame counts and gaps, hitpoints, font names, sound volumes and building scroll
 * speeds. Non-optional fields must appear in the content file; optional ones fall back to the
 * values here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace FlapSettings
{
	public class GlobalSettings
	{
		public int StartingLives = 3;
		public int MaxLives = 5;
		public int xSizeLifeSprite = 32;
		public int StartingMana;
		public Vector2 DragonSpeedBoostOnPowerup;
		public string DefaultSnake;
		public float IntervalBetweenAutofire = 0.2f;
		public float IntervalBetweenMenuDPad = 0.1f;		// menus can update at a different speed
		/// <summary>
		/// Dragon frames get their own, larger gap: 0.12 by default against 0.04 for other
		/// animations.
		/// </summary>
		public float AnimationGapBetweenFrame = 0.04f;
		public float DragonAnimationGapBetweenFrame = 0.12f;
		public int DragonFlyFrames = 4;
		[ContentSerializerAttribute(Optional = true)]
		public int DragonFallFrames = 3;
		public int KnightCanterFrames = 4;
		[ContentSerializerAttribute(Optional = true)]
		public int GryphonFlyFrames = 4;
		public int BombSpinFrames = 2;
		public int GroundExplosionFrames = 5;
		public int StartingHitpoints = 100;
		[ContentSerializerAttribute(Optional = true)]
		public int RegainLevelHitPoints = 50;
		public string FontToUse = string.Empty;
		public string BigFontToUse = string.Empty;
		public string MenuFontToUse = string.Empty;
		public string MenuCopyrightFontToUse = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public float FlapSoundVolume = 0.5f;
		[ContentSerializerAttribute(Optional = true)]
		public float ExplosionSoundVolume = 0.5f;
		[ContentSerializerAttribute(Optional = true)]
		public float MaxManaSpriteValue = 10.0f;
		/// <summary>
		/// All three scroll defaults are X-only negative vectors; adding the delta twice to the
		/// start gives the max, -64 to -96 to -128.
		/// </summary>
		[ContentSerializerAttribute(Optional = true)]
		public Vector2 StartBuildingScrollSpeed = new Vector2(-64, 0);
		[ContentSerializerAttribute(Optional = true)]
		public Vector2 MaxBuildingScrollSpeed = new Vector2(-128, 0);
		[ContentSerializerAttribute(Optional = true)]
		public Vector2 DeltaBuildingScrollSpeed = new Vector2(-32, 0);
	}
}
