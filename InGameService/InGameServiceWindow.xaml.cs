using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Windows;

using AutoUpdateLibrary;
using InGameCommonLibrary;

namespace InGameService
{
	/// <summary>
	/// The service's start. The window is never shown: it keeps the program running while the
	/// service works, or runs the app update in the autoupdate copy.
	/// </summary>
	public partial class InGameServiceWindow : Window
	{
		private readonly string directory = AppDomain.CurrentDomain.BaseDirectory;
		private readonly string updateVersionUri = ConfigurationManager.AppSettings["UpdateVersionUri"];
		private InGameServiceModel serviceModel;

		public InGameServiceWindow()
		{
			// App shuts a second copy down, but it returns here safely.
			if (App.IsDuplicateStartup)
			{
				return;
			}

			InitializeComponent();

			if (App.IsAutoUpdateStartup)
			{
				runAppUpdate();
				return;
			}

			Version minFlashVersion;
			Version.TryParse(ConfigurationManager.AppSettings["MinFlashPlayerVersion"], out minFlashVersion);
			serviceModel = new InGameServiceModel(directory, App.IsAllowAppInstallerUpdate, updateVersionUri, minFlashVersion);
			serviceModel.OnQuitFromHost += (sender, e) => Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
			serviceModel.StartAsync();
		}

		/// <summary>
		/// Asks whether to update; on OK downloads the installer with its progress shown, tells
		/// the host to shut down and runs the installer. A failure is shown in the window.
		/// </summary>
		private async void runAppUpdate()
		{
			var updater = new AutoUpdater(Path.Combine(directory, InGameServiceModel.LocalVersionFileName), updateVersionUri);
			if (!updater.CompareVersions() || !updater.IsAppInstallerFound)
			{
				Application.Current.Shutdown();
				return;
			}

			var askWindow = new AutoUpdateWindow((string)FindResource("AppUpdateAskText"));
			askWindow.ProgressVisibility = Visibility.Collapsed;
			if (askWindow.ShowDialog() != true)
			{
				Application.Current.Shutdown();
				return;
			}

			var progressWindow = new AutoUpdateWindow((string)FindResource("AppUpdateDownloadingText"));
			progressWindow.ConfirmVisibility = Visibility.Collapsed;
			progressWindow.CancelVisibility = Visibility.Collapsed;
			updater.UpdateStatusChanged += (sender, e) =>
			{
				if (e.Result == UpdateStatus.AppInstallerDownloadProgressed)
				{
					progressWindow.ProgressValue = ((DownloadProgressChangedEventArgs)e.InnerEventArgs).ProgressPercentage;
				}
			};
			progressWindow.Show();

			if (await updater.DownloadInstallerAsync())
			{
				PipeChannel.Send(PipeChannel.HostPipeName, "shutdown 0");
				updater.RunInstaller();
				Application.Current.Shutdown();
				return;
			}

			// OK closes only a dialog, so the window is shown again as one.
			progressWindow.Hide();
			progressWindow.MessageText = (string)FindResource("AppUpdateFailedText");
			progressWindow.ProgressVisibility = Visibility.Collapsed;
			progressWindow.ConfirmVisibility = Visibility.Visible;
			progressWindow.ShowDialog();
			Application.Current.Shutdown();
		}
	}
}
