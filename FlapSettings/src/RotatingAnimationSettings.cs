/*
 * Holds a texture, offset, origin and the Omega and Theta values for a rotating animation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace FlapSettings
{
	public class RotatingAnimationSettings
	{
		public float Omega;
		public float Theta;
		public Vector2 Offset;
		public Vector2 Origin;
		public string Texture = string.Empty;
	}
}
