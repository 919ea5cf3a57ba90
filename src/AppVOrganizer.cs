using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace ADeLe
{
    /// <summary>
    /// Keeps the list of the packages found under the package root
    /// </summary>
    public class AppVOrganizer
    {
        //UpdateData runs on a background task and ChangePackageRoot on the UI thread
        private readonly object dataLock = new object();
        private string packageRoot;
        private List<AppVApplicationInfo> data = new List<AppVApplicationInfo>();
        //Each file read so far by its path and write time, null for a file that is no package
        private Dictionary<string, AppVApplicationInfo> packageFiles = new Dictionary<string, AppVApplicationInfo>();

        //Only CopyToUI changes this, on the UI thread
        public ObservableCollection<AppVApplicationInfo> Applications { get; } = new ObservableCollection<AppVApplicationInfo>();

        public AppVOrganizer(string packageRoot, bool isElevated)
        {
            this.packageRoot = packageRoot;
        }

        /// <summary>
        /// Reads the package root again, returns true when its packages changed since the last read
        /// </summary>
        public bool UpdateData(bool isElevated)
        {
            lock (dataLock)
            {
                // This is built anew on each pass, so files gone from the root drop out of the
                // cache.
                var files = new Dictionary<string, AppVApplicationInfo>();
                try
                {
                    if (Directory.Exists(packageRoot))
                        foreach (string path in Directory.EnumerateFiles(packageRoot, "*.appv", SearchOption.AllDirectories))
                        {
                            // A rewritten file gets a new key and is read again. An unchanged file
                            // reuses its earlier object, which keeps the SequenceEqual below true
                            // by reference.
                            string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
                            AppVApplicationInfo package;
                            // A cached null means the file was no package, and it is not read
                            // again until its write time changes.
                            if (!packageFiles.TryGetValue(key, out package))
                            {
                                try
                                {
                                    package = new AppVApplicationInfo(path);
                                }
                                catch (Exception)
                                {
                                    package = null;   //Not a package, leave it out
                                }
                            }
                            files[key] = package;
                        }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return false;   //The root went away or can't be read while searching: keep what was read last
                }

                // The cache and the list are replaced only after a full search, so a failed search
                // keeps both as they were.
                packageFiles = files;
                List<AppVApplicationInfo> packages = files.Values.Where(p => p != null).ToList();
                // Packages compare by reference, since the class has no Equals. An added, dropped
                // or re-read file makes the lists differ.
                if (packages.SequenceEqual(data))
                    return false;
                data = packages;
                return true;
            }
        }

        public bool ChangePackageRoot(string packageRoot, bool isElevated)
        {
            lock (dataLock)
            {
                this.packageRoot = packageRoot;
                // The lock is reentrant, so this nested call takes it again. This method always
                // returns true, even when the new root is missing or can't be read.
                UpdateData(isElevated);
                return true;
            }
        }

        public void CopyToUI()
        {
            lock (dataLock)
            {
                // This shows data as the last UpdateData left it, so the list only changes after
                // an update.
                Applications.Clear();
                foreach (AppVApplicationInfo app in data)
                    Applications.Add(app);
            }
        }

        public AppVApplicationInfo getAppVInfo(string packageId)
        {
            // It looks in the copied list, so it sees nothing newer than the last CopyToUI. It
            // gives null when the id is absent and the first match when an id repeats.
            return Applications.FirstOrDefault(app => app.PackageId == packageId);
        }
    }
}
