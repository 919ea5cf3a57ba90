/*
 * Opens an .appv file as a zip archive, loads its AppxManifest.xml entry and takes the display
 * name, package and version ids and the declared shortcuts from it. The constructor does all of
 * this reading and closes the archive before it returns, so later reads never touch the file. The
 * three state properties instead check folders named by those ids under the machine-wide and
 * per-user data roots, each time they are read, so they follow folders created or removed after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace ADeLe
{
    /// <summary>
    /// An .appv package file, as its manifest describes it and the App-V client holds it
    /// </summary>
    public class AppVApplicationInfo
    {
        private static readonly XNamespace appx = "http://schemas.microsoft.com/appx/2010/manifest";
        private static readonly XNamespace appv = "http://schemas.microsoft.com/appv/2010/manifest";

        public string Name { get; private set; }
        public string PackagePath { get; private set; }
        public string PackageId { get; private set; }
        public string VersionId { get; private set; }
        public List<ShortcutInfo> Shortcuts { get; private set; }

        //The client's state is read where the client keeps it, each time it is asked for
        public bool IsLoaded
        {
            get { return Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "App-V", PackageId, VersionId)); }
        }

        public bool IsPublishedGlobally
        {
            get { return Directory.Exists(IntegrationFolder(Environment.SpecialFolder.CommonApplicationData)); }
        }

        public bool IsPublishedToUser
        {
            get { return Directory.Exists(IntegrationFolder(Environment.SpecialFolder.LocalApplicationData)); }
        }

        /// <summary>
        /// Reads the manifest of a package file, throws when the file is no App-V package
        /// </summary>
        public AppVApplicationInfo(string packagePath)
        {
            XElement manifest;
            // Any failure while opening or reading the archive, such as a file that is not a zip,
            // is passed on to the caller.
            using (ZipArchive zip = ZipFile.OpenRead(packagePath))
            {
                ZipArchiveEntry entry = zip.GetEntry("AppxManifest.xml");
                if (entry == null)
                    throw new InvalidDataException("No AppxManifest.xml in " + packagePath);
                using (Stream stream = entry.Open())
                    manifest = XElement.Load(stream);
            }

            // Identity and Properties are elements in the appx namespace, while the ids are
            // attributes in the appv namespace; a missing Identity or Properties element makes the
            // reads below throw, but a missing id attribute just leaves that id null.
            XElement identity = manifest.Element(appx + "Identity");
            PackagePath = Path.GetFullPath(packagePath);
            Name = (string)manifest.Element(appx + "Properties").Element(appx + "DisplayName");
            PackageId = (string)identity.Attribute(appv + "PackageId");
            VersionId = (string)identity.Attribute(appv + "VersionId");
            // Every appv Shortcut element at any depth is taken, in document order.
            Shortcuts = manifest.Descendants(appv + "Shortcut").Select(shortcut =>
            {
                // The name is the part after the last backslash without its extension, so [{Common
                // Programs}]\Office\Excel 2.0.lnk gives Excel 2.0; a shortcut without a File
                // element throws here and so fails the whole constructor.
                string file = (string)shortcut.Element(appv + "File");
                return new ShortcutInfo
                {
                    Name = Path.GetFileNameWithoutExtension(file.Substring(file.LastIndexOf(@"\") + 1)),
                    TargetPath = (string)shortcut.Element(appv + "Target"),
                    PackageId = PackageId
                };
            }).ToList();
        }

        private string IntegrationFolder(Environment.SpecialFolder root)
        {
            // This gives root\Microsoft\AppV\Client\Integration\PackageId, checked under the
            // common data root for global publishing and the local one for user publishing.
            return Path.Combine(Environment.GetFolderPath(root), "Microsoft", "AppV", "Client", "Integration", PackageId);
        }
    }
}
