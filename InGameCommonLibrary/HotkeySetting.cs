using System.Collections.Generic;
using System.Windows.Input;

namespace InGameCommonLibrary
{
    public enum HotkeySettingTypes
    {
        OverlayVisibility,
        OverlayMouseStatus,
        OverlayAlphaDecrease
    }

    /// <summary>
    /// One of the overlay's hotkeys: its modifiers and a Windows virtual-key code.
    /// </summary>
    public class HotkeySetting
    {
        public HotkeySettingTypes Type;
        public ModifierKeys Modifiers;
        public int VirtualKey;

        public HotkeySetting() { }

        public HotkeySetting(HotkeySettingTypes type, ModifierKeys modifiers, int virtualKey)
        {
            Type = type;
            Modifiers = modifiers;
            VirtualKey = virtualKey;
        }

        public bool HasSameKeys(HotkeySetting other)
        {
            return Modifiers == other.Modifiers && VirtualKey == other.VirtualKey;
        }

        /// <summary>
        /// The text the host shows, such as "Ctrl + Shift + F1".
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if ((Modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
            if ((Modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
            if ((Modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
            if ((Modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");

            // F1 to F24, then the digit and letter keys, whose codes are their characters.
            if (VirtualKey >= 0x70 && VirtualKey <= 0x87)
            {
                parts.Add("F" + (VirtualKey - 0x6F));
            }
            else if ((VirtualKey >= 0x30 && VirtualKey <= 0x39) || (VirtualKey >= 0x41 && VirtualKey <= 0x5A))
            {
                parts.Add(((char)VirtualKey).ToString());
            }
            else
            {
                parts.Add(KeyInterop.KeyFromVirtualKey(VirtualKey).ToString());
            }
            return string.Join(" + ", parts);
        }
    }
}
