using System;
using System.Linq;

namespace InGameCommonLibrary
{
    public static class LinkLauncher
    {
        /// <summary>
        /// Opens a dialog's link: a file link runs that file, with what follows its first space as
        /// arguments; any other link opens in the browser.
        /// </summary>
        public static void Open(Uri uri)
        {
            if (uri.IsFile)
            {
                if (uri.LocalPath.Contains(' '))
                {
                    string aFilePath = uri.LocalPath.Split(' ')[0];
                    string Args = uri.LocalPath.Replace(aFilePath, "");
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(aFilePath, Args));
                }
                else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.LocalPath));
            }
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("iexplore.exe", uri.AbsoluteUri));
        }
    }
}
