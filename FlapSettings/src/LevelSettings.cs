/*
 * Describes a level: background texture, string fields for its buildings, boss and optional snake,
 * sky and light colours, light direction, a scroll rate in pixels per second, a sheep chance and a
 * volcano flag.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace FlapSettings
{
	public class LevelSettings
	{
		public string Texture = string.Empty;
		public string Buildings = string.Empty;
		public Color SkyColour = Color.CornflowerBlue;
		[ContentSerializerAttribute(Optional = true)]
		public Color LightColour = Color.Wheat;
		[ContentSerializerAttribute(Optional = true)]
		public Vector3 LightDirection = new Vector3(0, 0, 1);
		public int xPixelsPerSecond = 32;
		public string Boss = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string Snake = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public float ChanceSheep = 0.1f;
		[ContentSerializerAttribute(Optional = true)]
		public bool IsVolcanoLevel;
	}
}
