/*
 * Runs the WPF application's startup. It refuses to run a second copy of itself, checks the
 * hardware through WMI queries, merges a localized text dictionary into the application resources,
 * and reads an update flag before letting normal startup go on. The static fields carry the
 * results of these checks for code elsewhere in the program to read. The file formbvga.txt is read
 * twice: its first line may turn off installer updates, and its other lines hold rules for
 * matching the graphics card.
 */
#region

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;

#endregion

namespace InGameHost
{
    public partial class App : Application
    {
        public static string CurrentDirectory;
        public static string InGameDirectory;
        /// <summary>
        /// Set to true just before Shutdown when another process with the same name is already
        /// running.
        /// </summary>
        public static bool IsDuplicateStartup = false;
        /// <summary>
        /// Set only when the current region is CN, the same case that selects the zh_cn dictionary.
        /// </summary>
        public static bool IsForChina = false;
        /// <summary>
        /// Stays true unless the first line of formbvga.txt is noappinstallerupdate, ignoring case
        /// and surrounding whitespace.
        /// </summary>
        public static bool IsSupportAppInstallerUpdate = true;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Returns some other running process with this program's name, or null when this is
            // the only one.
            Process current = GetCurrentInstance();

            if (current != null)
            {
                IsDuplicateStartup = true;
                Shutdown();
                return;
            }
            // Passing either check is enough; the message appears only when both the graphics card
            // and the manufacturer fail to match.
            if (!CheckPELRAVELGraphicCard() && !CheckPELRAVELProduct())
            {
                MessageBox.Show("This app only can be ran on PELRAVEL products", "App will be closed", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }

            CultureInfo ci = Thread.CurrentThread.CurrentCulture;
            string iso = ci.TwoLetterISOLanguageName;
            // The language and the region come from different sources. For example, culture fr-FR
            // with region FR selects Text.fr.xaml, while region CN selects zh_cn whatever the
            // language is.
            string ciso = RegionInfo.CurrentRegion.TwoLetterISORegionName;

            try
            {
                ResourceDictionary dict = new ResourceDictionary();

                if (ciso.Equals("CN"))
                {
                    dict.Source = new Uri("./Languages/Text.zh_cn.xaml", UriKind.RelativeOrAbsolute);
                    IsForChina = true;
                }
                else
                {
                    dict.Source = new Uri("./Languages/Text." + iso + ".xaml", UriKind.RelativeOrAbsolute);
                }

                // If loading the chosen dictionary throws, the catch merges the neutral Text.xaml
                // instead.
                Resources.MergedDictionaries.Add(dict);
            }
            catch (Exception)
            {
                ResourceDictionary dict = new ResourceDictionary();
                dict.Source = new Uri("./Languages/Text.xaml", UriKind.RelativeOrAbsolute);
                Resources.MergedDictionaries.Add(dict);
            }

            try
            {
                // A missing or empty file throws, and the exception is swallowed, so the flag
                // keeps its default of true.
                string line = File.ReadLines("formbvga.txt").First();
                if (line.ToLowerInvariant().Trim().Equals("noappinstallerupdate"))
                {
                    IsSupportAppInstallerUpdate = false;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // The base call comes last, so Startup event handlers already see the merged
            // dictionary and the flags.
            base.OnStartup(e);
        }

        private Process GetCurrentInstance()
        {
            Process current = Process.GetCurrentProcess();
            // The .vshost suffix is removed so that a process started under the debugger host is
            // matched under the plain name.
            string processName = current.ProcessName.Contains("vshost")
                ? current.ProcessName.Replace(".vshost", "")
                : current.ProcessName;
            Process[] processes = Process.GetProcessesByName(processName);

            foreach (Process process in processes)
            {
                string pname = process.ProcessName;
                string cname = current.ProcessName;
                cname = cname.Contains("vshost") ? cname.Replace(".vshost", "") : cname;

                // Comparing Id keeps the current process out of the results; the first other match
                // is returned.
                if (pname.Equals(cname) && process.Id != current.Id)
                {
                    return process;
                }
            }

            return null;
        }

        private bool CheckPELRAVELProduct()
        {
            string manufacturer = "";

            EnumerationOptions options = new EnumerationOptions();
            options.ReturnImmediately = true;
            // Forward-only enumeration with immediate return, which is enough because the loop
            // reads only one object.
            options.Rewindable = false;

            try
            {
                ManagementObjectSearcher search = new ManagementObjectSearcher("root\\CIMV2",
                    "SELECT * FROM CIM_ComputerSystem", options);

                foreach (ManagementObject queryObj in search.Get())
                {
                    // Only the first object is read. A null property makes ToString throw, the
                    // catch swallows it, and the method then returns false.
                    manufacturer = queryObj.GetPropertyValue("Manufacturer").ToString();
                    break;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                return false;
            }

            manufacturer = manufacturer.ToLowerInvariant();

            // Case-insensitive substring test on the manufacturer name.
            if (manufacturer.Contains("micro-star") || manufacturer.Contains("micro star") ||
                manufacturer.Contains("pelravel"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool CheckPELRAVELGraphicCard()
        {
            string deviceInfo = "";

            EnumerationOptions options = new EnumerationOptions();
            options.ReturnImmediately = true;
            options.Rewindable = false;

            try
            {
                ManagementObjectSearcher search =
                    new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_VideoController", options);

                foreach (ManagementObject queryObj in search.Get())
                {
                    // Only the first video controller's PNP device ID is checked.
                    deviceInfo = queryObj.GetPropertyValue("PNPDeviceID").ToString();
                    break;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            string subsystem = "";

            try
            {
                // For an ID containing VEN_AAAA&DEV_BBBB&SUBSYS_CCCCDDDD, this gives vendor AAAA,
                // device BBBB, subvendor CCCC and subsystem DDDD. An empty ID throws here and goes
                // to the catch while subsystem is still empty.
                string vendor = deviceInfo.Substring(deviceInfo.IndexOf("VEN_") + 4, 4);
                string device = deviceInfo.Substring(deviceInfo.IndexOf("DEV_") + 4, 4);
                string subsys = deviceInfo.Substring(deviceInfo.IndexOf("SUBSYS_") + 7, 8);

                string subvendor = subsys.Substring(0, 4);
                subsystem = subsys.Substring(4, 4);

                bool match = false;
                // Each line containing '|' is a rule vendor|device|subvendor|subsystem. A field
                // that is blank or "*" matches anything, and lines starting with ';' are skipped.
                // The first rule that fully matches ends the search, and the comparisons are
                // case-sensitive.
                foreach (string line in File.ReadLines("formbvga.txt"))
                {
                    if (line.Contains('|'))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            if (line.First().Equals(';'))
                            {
                                continue;
                            }
                        }

                        // A rule with fewer than four fields throws IndexOutOfRangeException,
                        // which goes to the catch below.
                        string[] fbvga = line.Split('|');

                        if (string.IsNullOrWhiteSpace(fbvga[0]) || fbvga[0].Equals("*") || fbvga[0].Equals(vendor))
                        {
                            if (string.IsNullOrWhiteSpace(fbvga[1]) || fbvga[1].Equals("*") || fbvga[1].Equals(device))
                            {
                                if (string.IsNullOrWhiteSpace(fbvga[2]) || fbvga[2].Equals("*") ||
                                    fbvga[2].Equals(subvendor))
                                {
                                    if (string.IsNullOrWhiteSpace(fbvga[3]) || fbvga[3].Equals("*") ||
                                        fbvga[3].Equals(subsystem))
                                    {
                                        match = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (match)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // On any failure, such as a missing file, a short rule or an unparsable ID, the
                // result depends only on the subsystem value parsed so far being "1462".
                if (subsystem.Equals("1462"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
