// Stand-in for the overlay inside the games, which is a renderer and a device: the real one is
// injected into the game's process, draws the live stream over the game and reads the keys
// pressed in it. This one draws nothing. It keeps what the service tells it, takes the game's key
// presses through PressKeys and reports the hotkeys they match, and reads the size of the game's
// window, as the real one does.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;

using InGameCommonLibrary;

namespace InGameService
{
	public class GameOverlay
	{
		public event EventHandler<HotkeySettingTypes> HotkeyPressed;

		public bool Enabled { get; set; }
		public string VideoUrl { get; set; }
		public int Size { get; set; }
		public int LocId { get; set; }
		public int Alpha { get; set; }
		public bool Visible { get; set; } = true;
		public bool MouseEnabled { get; set; }

		private readonly Dictionary<HotkeySettingTypes, HotkeySetting> hotkeys = new Dictionary<HotkeySettingTypes, HotkeySetting>();

		public bool Inject(GameProcessStatus game)
		{
			RECT rect;
			if (game.TempWndHandle != IntPtr.Zero && GetClientRect(game.TempWndHandle, out rect))
			{
				game.GameWidth = rect.Right - rect.Left;
				game.GameHeight = rect.Bottom - rect.Top;
			}
			return true;
		}

		public void SetHotkey(HotkeySetting hotkey)
		{
			hotkeys[hotkey.Type] = hotkey;
		}

		public void PressKeys(ModifierKeys modifiers, int virtualKey)
		{
			foreach (var hotkey in hotkeys.Values)
			{
				if (hotkey.Modifiers == modifiers && hotkey.VirtualKey == virtualKey)
				{
					HotkeyPressed?.Invoke(this, hotkey.Type);
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RECT
		{
			public int Left, Top, Right, Bottom;
		}

		[DllImport("user32.dll")]
		private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
	}
}
