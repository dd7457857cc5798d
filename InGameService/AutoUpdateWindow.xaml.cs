/*
 * Shows a topmost, centred update dialog whose texts, progress bar and button visibility are set
 * through properties that wrap named controls. The constructor fills in the message, optional
 * subtext and optional link. Confirm and Cancel set DialogResult to true or false and then close
 * the window, so callers read the outcome from ShowDialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using InGameCommonLibrary;

namespace InGameService
{
	/// <summary>
	/// AutoUpdateWindow.xaml 的互動邏輯
	/// </summary>
	public partial class AutoUpdateWindow : Window
	{
		public double ProgressValue
		{
			get { return DownloadProgressBar.Value; }
			set
			{
				// Values are clamped to 0..100, so 120 shows as 100 and -5 shows as 0.
				if (value < 0) DownloadProgressBar.Value = 0;
				else if(value > 100) DownloadProgressBar.Value = 100;
				else DownloadProgressBar.Value = value;
			}
		}
		public Visibility ProgressVisibility
		{
			get { return DownloadProgressBar.Visibility; }
			set { DownloadProgressBar.Visibility = value; }
		}

		public string ConfirmText
		{
			get { return ConfirmButton.Content.ToString(); }
			set { ConfirmButton.Content = value; }
		}

		public Visibility ConfirmVisibility
		{
			get { return ConfirmButton.Visibility; }
			set { ConfirmButton.Visibility = value; }
		}
		public Visibility CancelVisibility
		{
			get { return CancelButton.Visibility; }
			set { CancelButton.Visibility = value; }
		}

		public string MessageText
		{
			get { return MessageBlock.Text; }
			set { MessageBlock.Text = value; }
		}
		public string MessageSubText
		{
			get { return MessageSubBlock.Text; }
			set
			{
				// Null, empty or whitespace text collapses the block so it takes no layout space.
				if (string.IsNullOrWhiteSpace(value))
				{
					MessageSubBlock.Text = "";
					MessageSubBlock.Visibility = Visibility.Collapsed;
				}
				else
				{
					MessageSubBlock.Text = value;
					MessageSubBlock.Visibility = Visibility.Visible;
				}
			}
		}
		public AutoUpdateWindow(string message, string sub = null, string linkString = null, Uri linkUri = null)
		{
			InitializeComponent();
			Topmost = true;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			MessageText = message;
			MessageSubText = sub;
			// The link appears only when both its text and its URI are given, and clicking it
			// opens the URI through LinkLauncher.Open.
			if (linkUri != null && linkString != null)
			{
				MessageLinkBlock.Visibility = Visibility.Visible;
				MessageLink.Inlines.Add(new Run(linkString));
				MessageLink.NavigateUri = linkUri;
				MessageLink.RequestNavigate += (sender, e) => LinkLauncher.Open(e.Uri);
			}
			ConfirmButton.Click += (sender, e) => 
			{
				try
				{
					// If the window was not shown modally, setting DialogResult throws. The
					// exception is swallowed and Close is skipped, so the window stays open.
					DialogResult = true;
					Close();
				}
				catch (Exception) { }
			};
			CancelButton.Click += (sender, e) => 
			{
				try
				{
					DialogResult = false;
					Close();
				}
				catch (Exception) { }
			};
		}
	}
}
