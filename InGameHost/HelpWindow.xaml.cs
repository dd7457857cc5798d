using System.Windows;

using InGameCommonLibrary;

namespace InGameHost
{
    /// <summary>
    /// How to use the host, and the supported games.
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow(SupportedGameCollection supportedGames)
        {
            InitializeComponent();
            SupportedGameList.ItemsSource = supportedGames;
            ConfirmButton.Click += (sender, e) => Close();
        }
    }
}
