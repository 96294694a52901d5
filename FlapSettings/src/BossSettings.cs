/*
 * Describes a boss for content loading: core stats, texture, looped sound, optional shield, an
 * optional wheeled motion block, and lists of earth powers, foot knights, generators and arrow
 * ports. Fields marked Optional may be left out of the content file and then keep the values set
 * here; the others must be present. Arrow ports reuse the building type, and knight kinds and
 * ranks come from the enums in KnightSettings.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework; 

namespace FlapSettings
{
	public class BossSettings
	{
		public string Texture = string.Empty;
		public int Hitpoints = 1000;
		public int ManaPoints = 1;
		public float ScaleXSpeed = .45f;
		public float ScaleYSpeed = .45f;
		[ContentSerializerAttribute(Optional = true)]
		public int ShieldPower;
		public bool Fly = true;
		public string LoopedSound = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public MotivationDetails Motivation;
		[ContentSerializerAttribute(Optional = true)]
		public List<EarthPowerSettings> EarthPower = new List<EarthPowerSettings>(0);
		[ContentSerializerAttribute(Optional = true)]
		public List<FootKnightSettings> FootKnight = new List<FootKnightSettings>(0);
		[ContentSerializerAttribute(Optional = true)]
		public List<ObjectGeneratorSettings> Generator = new List<ObjectGeneratorSettings>(0);
		[ContentSerializerAttribute(Optional = true)]
		public List<BuildingSettings.ArrowPortSettings> ArrowPorts = new List<BuildingSettings.ArrowPortSettings>(0);

		/// <summary>
		/// Carries only a position and a knight kind; the building class of the same name also has
		/// level bounds.
		/// </summary>
		public class FootKnightSettings
		{
			public Vector2 Position = Vector2.Zero;
			[ContentSerializerAttribute(Optional = true)]
			public KnightSettings.Mobile Mobile = KnightSettings.Mobile.FOOT;
		}

		public class EarthPowerSettings
		{
			public string Texture = string.Empty;
			public Vector2 StartPosition = Vector2.Zero;
			public Vector2 EndPosition = Vector2.Zero;
			public float Seconds = 1.0f;
		}

		public class MotivationDetails
		{
			public List<Wheels> Wheel = new List<Wheels>(0);
			public float MaxPixelsPerSecond = 50.0f;

			public class Wheels
			{
				public string Texture = string.Empty;
				public Vector2 Offset;
			}
		}

		public class ObjectGeneratorSettings
		{
			public enum TypeOfThing { KNIGHT, GRYPHON, SNAKE };
			public TypeOfThing Thing;
			public Vector2 Position = Vector2.Zero;
			public float Delay = 5;
			[ContentSerializerAttribute(Optional = true)]
			public KnightSettings.Mobile Mobile = KnightSettings.Mobile.FOOT;
			/// <summary>
			/// With no initializer this takes the enum's first member, NORMAL, when omitted.
			/// </summary>
			[ContentSerializerAttribute(Optional = true)]
			public KnightSettings.GryphonRank GryphonRank;
		}
	}
}
