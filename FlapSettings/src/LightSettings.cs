/*
 * Describes a point or directional light by range, brightness and colour; only the direction may
 * be left out of content, giving a zero vector.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace FlapSettings
{
	public class LightSettings
	{
		public enum TypeOfLight { POINT, DIRECTIONAL };
		public float Range;
		public TypeOfLight LightType;
		public float Brightness;
		public Color LightColour = Color.CornflowerBlue;
		[ContentSerializerAttribute(Optional = true)]
		public Vector3 Direction;
	}
}
