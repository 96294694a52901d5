/*
 * Describes a knight: texture, hit and mana points, arrow chance and position, zoom speeds,
 * optional shield, sprite line and bonus hitpoints, plus optional alternate textures, an area
 * emitter and a death sound. The nested enums give the knight kinds and gryphon ranks used by the
 * boss and building spawn settings.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace FlapSettings
{
	public class KnightSettings
	{
		public string Texture = string.Empty;
		public int Hitpoints = 10;
		public int ManaPoints = 1;
		public float chanceArrow;
		public Vector2 ArrowPosition = Vector2.Zero;
		public float ScaleXSpeed = .45f;		// How quickly to zoom in on revealed knights
		public float ScaleYSpeed = .45f;		// How quickly to zoom in on revealed knights
		[ContentSerializerAttribute(Optional = true)]
		public int ShieldPower;
		[ContentSerializerAttribute(Optional = true)]
		public int SpriteLine;
		[ContentSerializerAttribute(Optional = true)]
		public int BonusHitpoints;

		[ContentSerializerAttribute(Optional = true)]
		public string FootKnightTexture = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string BallistaKnightTexture = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string BallistaLauncherTexture = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string AreaParticleEmitter = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string DeathSound = string.Empty;

		/// <summary>
		/// Declaration order sets the underlying values, so MOUNTED is zero; the spawn settings set
		/// FOOT explicitly as their default.
		/// </summary>
		public enum Mobile { MOUNTED, FOOT, BALLISTA, SHEEP };
		public enum GryphonRank { NORMAL, CAPTAIN, LORD, CLOUD };
	}
}
