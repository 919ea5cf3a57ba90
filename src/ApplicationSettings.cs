/*
 * Passes each property straight through to Settings.Default. Changes set this way live only in
 * memory until SaveSettings writes them to the user's settings file. LoadSettings reads that file
 * again and drops any values set since the last save.
 */
using System.Windows;
using ADeLe.Properties;

namespace ADeLe
{
    /// <summary>
    /// The program's options and state kept between runs in the user's settings file
    /// </summary>
    public static class ApplicationSettings
    {
        public static Size WindowSize
        {
            get { return Settings.Default.WindowSize; }
            set { Settings.Default.WindowSize = value; }
        }

        public static Point WindowLocation
        {
            get { return Settings.Default.WindowLocation; }
            set { Settings.Default.WindowLocation = value; }
        }

        public static string PackageRoot
        {
            get { return Settings.Default.PackageRoot; }
            set { Settings.Default.PackageRoot = value; }
        }

        public static bool DisplayConsole
        {
            get { return Settings.Default.DisplayConsole; }
            set { Settings.Default.DisplayConsole = value; }
        }

        public static bool UnpublishBeforeRemove
        {
            get { return Settings.Default.UnpublishBeforeRemove; }
            set { Settings.Default.UnpublishBeforeRemove = value; }
        }

        public static bool LaunchChildrenAsNonAdmin
        {
            get { return Settings.Default.LaunchChildrenAsNonAdmin; }
            set { Settings.Default.LaunchChildrenAsNonAdmin = value; }
        }

        //Read the values again from the user's settings file
        public static void LoadSettings()
        {
            Settings.Default.Reload();
        }

        /// <summary>
        /// Writes every current value, including ones set but not yet saved; without this call,
        /// values set through the properties are lost when the program ends.
        /// </summary>
        public static void SaveSettings()
        {
            Settings.Default.Save();
        }
    }
}
