/*
 * Decides at startup whether this process is a second copy of the app. Command-line arguments set
 * static flags. If another process with the same name is already running, the app shuts down,
 * unless its first argument is autoupdate. In that case it loads a language dictionary and skips
 * the base startup.
 */
using System;
using System.Threading;
using System.Windows;
using System.Linq;
using System.Globalization;
using System.Diagnostics;

namespace InGameService
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		public static bool IsDuplicateStartup = false;
		public static bool IsAllowAppInstallerUpdate = false;
		public static bool IsAutoUpdateStartup = false;

		protected override void OnStartup(StartupEventArgs e)
		{
			if(e.Args != null && e.Args.Length > 0)
			{
				// Any argument matches, in any case and any position. For example, ["x",
				// "AllowAppUpdate"] sets the flag.
				if(e.Args.Any(a => a.ToLowerInvariant().Equals("allowappupdate")))
				{
					IsAllowAppInstallerUpdate = true;
				}
			}
			var instance = this.GetCurrentInstance();
			if (instance != null)
			{
				IsDuplicateStartup = true;
				// Only the first argument is checked for autoupdate, which turns a duplicate
				// launch into an update launch instead of a shutdown.
				if (e.Args != null && e.Args.Length > 0 && e.Args[0].ToLowerInvariant().Equals("autoupdate"))
				{
					IsDuplicateStartup = false;
					IsAutoUpdateStartup = true;
					var ci = Thread.CurrentThread.CurrentCulture;
					string lang = ci.TwoLetterISOLanguageName;
					string region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
					try
					{
						ResourceDictionary rd = new ResourceDictionary();
						#region 設定語言
						// The CN region always gets the zh_cn file whatever the language.
						// Otherwise the two-letter language code picks the file, so "ja" loads
						// Text.ja.xaml.
						if (region.Equals("CN"))
						{
							rd.Source = new Uri(
								"./Languages/Text.zh_cn.xaml",
								UriKind.RelativeOrAbsolute);
						}
						else
						{
							rd.Source = new Uri(
								"./Languages/Text." + lang + ".xaml",
								UriKind.RelativeOrAbsolute);
						}
						#endregion
						Resources.MergedDictionaries.Add(rd);
					}
					catch (Exception)
					{
						// If loading the culture-specific dictionary throws, the default Text.xaml
						// is merged instead.
						ResourceDictionary rd = new ResourceDictionary();
						//找不到語言檔後 使用預設語言
						rd.Source = new Uri(
							"./Languages/Text.xaml",
							UriKind.RelativeOrAbsolute);
						Resources.MergedDictionaries.Add(rd);
					}
				}
				else App.Current.Shutdown();
				// Returning here skips base.OnStartup in both duplicate branches.
				return;
			}
			base.OnStartup(e);
		}

		private Process GetCurrentInstance()
		{
			Process currentInstance = Process.GetCurrentProcess();
			// Stripping .vshost makes the debugger host process name match the plain executable
			// name.
			string processName = currentInstance.ProcessName.Contains("vshost") ?
				currentInstance.ProcessName.Replace(".vshost", "") : currentInstance.ProcessName;
			Process[] processList = Process.GetProcessesByName(processName);
			foreach (var process in processList)
			{
				var pName = process.ProcessName;
				var mName = currentInstance.ProcessName;
				mName = mName.Contains("vshost") ?
					mName.Replace(".vshost", "") : mName;
				// A different Id excludes this process itself. The first match is returned, and
				// null when no other copy is running.
				if (pName.Equals(mName) && process.Id != currentInstance.Id)
				{
					return process;
				}
			}
			return null;
		}
	}
}
