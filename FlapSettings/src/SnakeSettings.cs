/*
 * Describes a snake from head, section and base textures, hit and mana points, zoom speeds, a
 * required list of segment colours and optional arrow ports of the building type.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework; 

namespace FlapSettings
{
	public class SnakeSettings
	{
		public string HeadTexture = string.Empty;
		public string SectionTexture = string.Empty;
		public string BaseTexture = string.Empty;
		public int Hitpoints = 100;
		public int ManaPoints = 10;
		public float ScaleXSpeed = .45f;
		public float ScaleYSpeed = .45f;
		/// <summary>
		/// Capacity 7 only reserves room; the list starts empty.
		/// </summary>
		public List<Segment> SegmentColor = new List<Segment>(7);

		[ContentSerializerAttribute(Optional = true)]
		public List<BuildingSettings.ArrowPortSettings> ArrowPorts = new List<BuildingSettings.ArrowPortSettings>(0);

		// A segment describes a different colour for a segment
		public class Segment
		{
			public Color Color;
		}
	}
}
