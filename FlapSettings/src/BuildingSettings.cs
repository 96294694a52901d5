/*
 * Describes a building: textures, hit and mana points, an optional particle emitter and origin,
 * invulnerability, sheep chance, string-valued event fields, shield, and lists of per-level
 * overrides, arrow ports and knights. Optional fields may be omitted from the content file and
 * keep the values set here, so every list starts empty rather than null. ArrowPortSettings is also
 * used by the boss and snake settings.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;

namespace FlapSettings
{
	public class BuildingSettings
	{
		public string Texture = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public List<string> OptionalTextures = new List<string>(0);
		public int Hitpoints = 10;
		public int ManaPoints = 1;
		[ContentSerializerAttribute(Optional = true)]
		public int SpriteOffset;
		[ContentSerializerAttribute(Optional = true)]
		public string ParticleEmitter = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public Vector2 ParticleEmitterOrigin = Vector2.Zero;
		[ContentSerializerAttribute(Optional = true)]
		public bool Invulnerable;
		[ContentSerializerAttribute(Optional = true)]
		public float ChanceOfSheep;
		[ContentSerializerAttribute(Optional = true)]
		public string OnBecomeVisible = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string OnCreate = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public int ShieldPower;

		[ContentSerializerAttribute(Optional = true)]
		public List<LevelRangeSettings> LevelSettings = new List<LevelRangeSettings>(0);
		[ContentSerializerAttribute(Optional = true)]
		public List<ArrowPortSettings> ArrowPorts = new List<ArrowPortSettings>(0);
		[ContentSerializerAttribute(Optional = true)]
		public List<FootKnightSettings> FootKnight = new List<FootKnightSettings>(0);

		/// <summary>
		/// Pairs a level range, 0 to 100 by default, with its own hitpoint count and texture.
		/// </summary>
		public class LevelRangeSettings
		{
			public int MinApplyLevel = 0;
			public int MaxApplyLevel = 100;
			public int Hitpoints = 10;
			public string Texture = string.Empty;
		}

		/// <summary>
		/// Offset, chanceArrow, Flaming and Gravity must be given in content; the two textures, the
		/// fire sound and the shield flag may be omitted.
		/// </summary>
		public class ArrowPortSettings
		{
			public enum GravityAffected { FALL_TO_EARTH, IGNORE_GRAVITY, HOMING };
			public enum FlamingState { FLAMING, EXTINGUISHED, FIREBALL, LIGHTNING };
			public Vector2 Offset;
			public float chanceArrow;
			public FlamingState Flaming;
			public GravityAffected Gravity;
			[ContentSerializerAttribute(Optional = true)]
			public string PointingTexture = string.Empty;
			[ContentSerializerAttribute(Optional = true)]
			public string ArrowTexture = string.Empty;
			[ContentSerializerAttribute(Optional = true)]
			public string FireSound = string.Empty;
			[ContentSerializerAttribute(Optional = true)]
			public bool IgnoreShield;
		}

		/// <summary>
		/// Only the upper level bound is optional; the defaults give 100 and 10000 as the two
		/// bounds.
		/// </summary>
		public class FootKnightSettings
		{
			public int minLevelToCreateKnight = 100;
			public KnightSettings.Mobile Mobile = KnightSettings.Mobile.FOOT;
			public Vector2 Position = Vector2.Zero;
			[ContentSerializerAttribute(Optional = true)]
			public int maxLevelToCreateKnight = 10000;
		}
	}
}
