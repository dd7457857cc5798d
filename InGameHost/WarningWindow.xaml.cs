/*
 * Shows a message in a window with an OK button that closes it. When both a link text and a link
 * address are given, it also shows a link that opens through LinkLauncher.
 */
using System;
using System.Windows;
using System.Windows.Documents;

using InGameCommonLibrary;

namespace InGameHost
{
    /// <summary>
    /// A message with an optional link and OK. Topmost keeps it above the games.
    /// </summary>
    public partial class WarningWindow : Window
    {
        public WarningWindow(string message, bool topmost, string linkString, Uri linkUri)
        {
            InitializeComponent();
            Topmost = topmost;
            MessageBlock.Text = message;
            // Both values are needed. If either is null, the link line is neither filled in nor
            // made visible, and no handler is attached.
            if (linkUri != null && linkString != null)
            {
                MessageLinkBlock.Visibility = Visibility.Visible;
                MessageLink.Inlines.Add(new Run(linkString));
                MessageLink.NavigateUri = linkUri;
                MessageLink.RequestNavigate += (sender, e) => LinkLauncher.Open(e.Uri);
            }
            ConfirmButton.Click += (sender, e) => Close();
        }
    }
}
