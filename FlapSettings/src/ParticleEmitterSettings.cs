/*
 * Describes a particle emitter: lifetime, emission time, start and end scale, and starting
 * direction angle and speed, each with a paired randomness value, plus start and end colours, a
 * constant force, blend mode, initial burst, rotation speed, and collision and scroll-velocity
 * flags.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace FlapSettings
{
	public class ParticleEmitterSettings
	{
		public string Texture;
		/// <summary>
		/// Lifetime is a TimeSpan, while the other time values here are plain floats.
		/// </summary>
		public TimeSpan LifeTime = TimeSpan.FromSeconds(1.0d);
		public float LifeTimeRandomness;
		public float EmissionTime = 1.0f;
		public float EmissionTimeRandomness;
		public float StartScaleValue = 1.0f;
		public float StartScaleValueRandomness;
		public float EndScaleValue = 1.0f;
		public float EndScaleValueRandomness;
		public Color StartColor = Color.White;
		/// <summary>
		/// With the defaults, colour goes from opaque white to white with zero alpha.
		/// </summary>
		public Color EndColor = new Color(1.0f, 1.0f, 1.0f, 0.0f);
		public Vector2 Force = Vector2.Zero;
		[ContentSerializerAttribute(Optional = true)]
		public string BlendMode = "Additive";
		public float StartingDirectionAngle;
		public float StartingDirectionAngleRandomness;
		public float StartingDirectionSpeed;
		public float StartingDirectionSpeedRandomness;
		[ContentSerializerAttribute(Optional = true)]
		public int InitialBurst;
		[ContentSerializerAttribute(Optional = true)]
		public bool CheckCollisions;
		[ContentSerializerAttribute(Optional = true)]
		public float RotationSpeed;
		[ContentSerializerAttribute(Optional = true)]
		public bool VelocityToScrollVelocity;

	}
}
