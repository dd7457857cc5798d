using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;

using AutoUpdateLibrary;
using InGameCommonLibrary;

namespace InGameService
{
	/// <summary>
	/// The service's work below its hidden window: checks the environment and updates the files
	/// at start, then answers the host's commands, drives the overlay and watches the games.
	/// </summary>
	public class InGameServiceModel
	{
		public const string LocalVersionFileName = "UpdateVersion.xml";
		private const int AlphaStep = 10;
		private const int GameCheckInterval = 2000;
		// The host may still be opening its window when the service starts.
		private const int NotifyTimeout = 5000;

		public event EventHandler OnQuitFromHost;

		public GameOverlay Overlay { get; private set; }
		public List<GameProcessStatus> Games { get; private set; }
		public bool ServiceEnabled { get; private set; }

		private readonly string directory;
		private readonly bool allowAppUpdate;
		private readonly string updateVersionUri;
		private readonly Version minFlashVersion;
		private readonly Dictionary<HotkeySettingTypes, HotkeySetting> hotkeys = new Dictionary<HotkeySettingTypes, HotkeySetting>();
		private PipeListener hostListener;
		private Timer gameTimer;

		/// <param name="directory">The service's folder, with Supports.xml and the local manifest.</param>
		/// <param name="updateVersionUri">The update manifest's address; empty when there is none.</param>
		public InGameServiceModel(string directory, bool allowAppUpdate, string updateVersionUri, Version minFlashVersion)
		{
			this.directory = directory;
			this.allowAppUpdate = allowAppUpdate;
			this.updateVersionUri = updateVersionUri;
			this.minFlashVersion = minFlashVersion;
			Games = new List<GameProcessStatus>();
			Overlay = new GameOverlay();
			Overlay.HotkeyPressed += onOverlayHotkeyPressed;
		}

		/// <summary>
		/// Checks the environment and updates the files, telling the host; then answers the host's
		/// commands and watches the games.
		/// </summary>
		public Task StartAsync()
		{
			return Task.Run(() =>
			{
				checkEnvironment();
				updateFiles();
				gameTimer = new Timer(state => CheckGames(), null, 0, GameCheckInterval);
				hostListener = new PipeListener(PipeChannel.ServicePipeName, HandleCommand);
				hostListener.Start();
			});
		}

		private void checkEnvironment()
		{
			Version flashVersion;
			var flash = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Macromedia\FlashPlayerActiveX", "Version", null) as string;
			if (!Version.TryParse(flash ?? "", out flashVersion))
			{
				notifyHost("environment 0"); // FLASH_CLIENT_NOT_FOUND
			}
			else if (flashVersion < minFlashVersion)
			{
				notifyHost("environment 1"); // FLASH_CLIENT_TOO_OLD
			}

			if (!File.Exists(Path.Combine(Environment.SystemDirectory, "d3d11.dll")))
			{
				notifyHost("environment 2"); // DX11_NOT_FOUND
			}

			try
			{
				Games = SupportedGameCollection.Load(directory)
					.Select(g => new GameProcessStatus(g.ProcessFileName) { DirectXVersion = g.DirectXVersion }).ToList();
			}
			catch (IOException)
			{
				notifyHost("environment 3"); // SUPPORTS_NOT_FOUND
			}

			// The VC++ 2013 runtime that the overlay needs.
			if (!File.Exists(Path.Combine(Environment.SystemDirectory, "msvcr120.dll")))
			{
				notifyHost("environment 4"); // VC_REDIST_NOT_FOUND
			}
		}

		private void updateFiles()
		{
			if (string.IsNullOrWhiteSpace(updateVersionUri))
			{
				return;
			}
			var updater = new AutoUpdater(Path.Combine(directory, LocalVersionFileName), updateVersionUri);
			if (!updater.CompareVersions())
			{
				return;
			}
			if (updater.Patches.Count > 0)
			{
				// FILE_UPDATE_COPY_VERIFY_SUCCEED or FILE_UPDATE_INTERRUPT
				notifyHost(updater.ApplyPatches() ? "appupdate 16" : "appupdate 14");
			}
			if (updater.IsAppInstallerFound && allowAppUpdate)
			{
				notifyHost("appupdate 1"); // DO_APP_UPDATE
				Process.Start(Assembly.GetEntryAssembly().Location, "autoupdate");
			}
		}

		/// <summary>
		/// Answers one of the host's commands with "ok" or "fail".
		/// </summary>
		public string HandleCommand(string line)
		{
			var parts = (line ?? "").Split(new[] { ' ' }, 2);
			var value = parts.Length > 1 ? parts[1] : "";
			switch (parts[0])
			{
				case "ping":
					return "ok";
				case "start":
					if (value == "")
					{
						return "fail";
					}
					Overlay.VideoUrl = value;
					Overlay.Enabled = true;
					ServiceEnabled = true;
					CheckGames();
					return "ok";
				case "stop":
					ServiceEnabled = false;
					Overlay.Enabled = false;
					return "ok";
				case "url":
					if (value == "")
					{
						return "fail";
					}
					Overlay.VideoUrl = value;
					return "ok";
				case "videostop":
					Overlay.VideoUrl = null;
					return "ok";
				case "size":
					return setOverlayNumber(value, 2, n => Overlay.Size = n);
				case "locid":
					return setOverlayNumber(value, 8, n => Overlay.LocId = n);
				case "alpha":
					return setOverlayNumber(value, 100, n => Overlay.Alpha = n);
				case "hotkey":
					return setHotkey(value.Split(' '));
				case "quit":
					hostListener.Stop();
					gameTimer.Dispose();
					OnQuitFromHost?.Invoke(this, EventArgs.Empty);
					return "ok";
				default:
					return "fail";
			}
		}

		private static string setOverlayNumber(string value, int max, Action<int> set)
		{
			int number;
			if (!int.TryParse(value, out number) || number < 0 || number > max)
			{
				return "fail";
			}
			set(number);
			return "ok";
		}

		/// <summary>
		/// "TYPE MODIFIERS VK". Keys that another of the hotkeys uses are refused.
		/// </summary>
		private string setHotkey(string[] values)
		{
			HotkeySettingTypes type;
			int modifiers, virtualKey;
			if (values.Length != 3 || !Enum.TryParse(values[0], out type) || !int.TryParse(values[1], out modifiers) || !int.TryParse(values[2], out virtualKey))
			{
				return "fail";
			}
			var hotkey = new HotkeySetting(type, (ModifierKeys)modifiers, virtualKey);
			lock (hotkeys)
			{
				if (hotkeys.Values.Any(h => h.Type != type && h.HasSameKeys(hotkey)))
				{
					return "fail";
				}
				hotkeys[type] = hotkey;
			}
			Overlay.SetHotkey(hotkey);
			return "ok";
		}

		/// <summary>
		/// Finds the supported games that run, hands each to the overlay while the service is on,
		/// and resets those that ended.
		/// </summary>
		public void CheckGames()
		{
			lock (Games)
			{
				for (var i = 0; i < Games.Count; i++)
				{
					var game = Games[i];
					var process = Process.GetProcessesByName(game.ProcName).FirstOrDefault();
					if (game.IsExisted && (process == null || process.Id != game.ProcId))
					{
						game = Games[i] = new GameProcessStatus(game.ProcName) { DirectXVersion = game.DirectXVersion };
					}
					if (process == null)
					{
						continue;
					}
					if (!game.IsExisted)
					{
						game.ProcId = process.Id;
						game.Proc = process;
						game.TempWndHandle = process.MainWindowHandle;
						try
						{
							game.FilePath = process.MainModule.FileName;
						}
						catch (Exception)
						{
							// ignored: a process of the other bitness hides its modules.
						}
						game.IsExisted = true;
					}
					if (ServiceEnabled && !game.IsInjected)
					{
						game.IsInjected = Overlay.Inject(game);
					}
				}
			}
		}

		private void onOverlayHotkeyPressed(object sender, HotkeySettingTypes type)
		{
			switch (type)
			{
				case HotkeySettingTypes.OverlayVisibility:
					Overlay.Visible = !Overlay.Visible;
					PipeChannel.SendAsync(PipeChannel.HostPipeName, "visible " + (Overlay.Visible ? 1 : 0), NotifyTimeout);
					break;
				case HotkeySettingTypes.OverlayAlphaDecrease:
					Overlay.Alpha = Math.Max(0, Overlay.Alpha - AlphaStep);
					PipeChannel.SendAsync(PipeChannel.HostPipeName, "alpha " + Overlay.Alpha, NotifyTimeout);
					break;
				case HotkeySettingTypes.OverlayMouseStatus:
					Overlay.MouseEnabled = !Overlay.MouseEnabled;
					break;
			}
		}

		private static void notifyHost(string notification)
		{
			PipeChannel.Send(PipeChannel.HostPipeName, notification, NotifyTimeout);
		}
	}
}
