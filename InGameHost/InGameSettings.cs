using System.Collections.Generic;
using System.Windows.Input;

using InGameCommonLibrary;

namespace InGameHostLibrary
{
    /// <summary>
    /// What the host keeps across restarts, in InGameSettings.xml beside the host. A new one
    /// holds the first run's defaults.
    /// </summary>
    public class InGameSettings
    {
        public int ServiceEnabled = 0;
        public int OverlaySize = 1;
        public int OverlayLocId = 2;
        public int OverlayAlpha = 80;
        public HotkeySetting[] Hotkeys =
        {
            new HotkeySetting(HotkeySettingTypes.OverlayVisibility, ModifierKeys.Control | ModifierKeys.Shift, 0x70),
            new HotkeySetting(HotkeySettingTypes.OverlayMouseStatus, ModifierKeys.Control | ModifierKeys.Shift, 0x71),
            new HotkeySetting(HotkeySettingTypes.OverlayAlphaDecrease, ModifierKeys.Control | ModifierKeys.Shift, 0x72)
        };
        public List<string> LiveStreams = new List<string>();
        public string LastPlayedId;
    }
}
