using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace FlapSettings
{
	/// <summary>
	/// Fields without the Optional attribute must appear in every power-up entry or the content
	/// load fails.
	/// </summary>
	public class PowerupSettings
	{
		public string DisplayName;
		public string Description;					// Describes what the power-up will do
		public int FirstLevelAvailable;
		public int Cost;
		public int Duration;						// duration that the power-up lasts
		public string Texture;
		/// <summary>
		/// Left out of the file, this stays 0, so any use as a multiplier should expect zero rather
		/// than one.
		/// </summary>
		[ContentSerializerAttribute(Optional = true)]
		public float DamageModifier;
		[ContentSerializerAttribute(Optional = true)]
		public Buttons ButtonBind;					// Which button on the controller may be pressed when using the powerup
		[ContentSerializerAttribute(Optional = true)]
		public string FireBombFunction = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string HitByArrowFunction = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string ActivateFunction = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string DeactivateFunction = string.Empty;
		[ContentSerializerAttribute(Optional = true)]
		public string SpeedFunction = string.Empty;
		/// <summary>
		/// Not optional, so every power-up must give a priority even though 10 is set here.
		/// </summary>
		public int CastPriority = 10;

	}
}
