/*
 * Describes a menu screen: flags for high score, new powerup and version rendering, a box art
 * override, and an ordered list of options. Each option carries its text, texture and colour plus
 * optional behaviour: string callbacks and checks, button bindings, trial-mode and level
 * conditions, and slider or slide-list controls tied to a property by name.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace FlapSettings
{
	public class MenuSettings
	{
		public bool RenderHighscoreTable;
		/// <summary>
		/// Capacity 4 only reserves space; the list starts empty and holds as many options as the
		/// content gives.
		/// </summary>
		public List<MenuOption> Option = new List<MenuOption>(4);
        [ContentSerializerAttribute(Optional = true)]
        public bool RenderNewPowerups;
		[ContentSerializerAttribute(Optional = true)]
		public int OverrideBoxArt;
		[ContentSerializerAttribute(Optional = true)]
		public bool RenderVersion = true;

		public class MenuOption
		{
			public string Text;
			public string Texture = string.Empty;
			public Color Color;
			[ContentSerializerAttribute(Optional = true)]
			public string DismissCallbackFunction = string.Empty;
            [ContentSerializerAttribute(Optional = true)]
            public bool Selectable = true;
			[ContentSerializerAttribute(Optional = true)]
			public string CheckBeforeDisplay = string.Empty;
			[ContentSerializerAttribute(Optional = true)]
			public bool ScanAllControllers;
			[ContentSerializerAttribute(Optional = true)]
			public bool IsBButtonOption;
			[ContentSerializerAttribute(Optional = true)]
			public bool IsYButtonOption;
			[ContentSerializerAttribute(Optional = true)]
			public bool IsXButtonOption;
			[ContentSerializerAttribute(Optional = true)]
			public bool CheckTrialModeBeforeDisplay;
			[ContentSerializerAttribute(Optional = true)]
			public bool CheckNotTrialModeBeforeDisplay;
			[ContentSerializerAttribute(Optional = true)]
			public int CheckLevelAttainedForDisableOnDisplay;
			[ContentSerializerAttribute(Optional = true)]
			public bool IsSliderControl;
			[ContentSerializerAttribute(Optional = true)]
			public bool IsSlideList;
			/// <summary>
			/// No initializer, so this is null rather than empty when the element is omitted.
			/// </summary>
			[ContentSerializerAttribute(Optional = true)]
			public List<string> SlideListItems;
			[ContentSerializerAttribute(Optional = true)]
			public string BindProperty = string.Empty;
			[ContentSerializerAttribute(Optional = true)]
			public bool Disabled;
		}
	}
}
