/*
 * Tests AppVOrganizer against real .appv archives written into a new temporary folder. xUnit
 * builds the class once per test, so each test gets its own root, and Dispose deletes that root
 * with everything in it. MakePackage writes a minimal zip whose AppxManifest.xml holds only the
 * identity, display name and shortcut elements that AppVApplicationInfo reads. The tests cover
 * listing packages while skipping other files, change detection as files are added or deleted,
 * switching roots, and the published-to-user check, which creates a folder in the real user
 * profile and removes it again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace ADeLe.Tests
{
    public class AppVOrganizerTests : IDisposable
    {
        /// <summary>
        /// A new Guid for each instance keeps concurrent or leftover runs from sharing files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "adele-" + Guid.NewGuid());

        public AppVOrganizerTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        //Writes an .appv file whose manifest has the given identity and shortcuts (file, target)
        private string MakePackage(string relativePath, string name, string packageId, params string[] shortcuts)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // VersionId is always v- followed by the package id, so the tests can predict it.
            var manifest = new StringBuilder(
                "<Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\">"
                + "<Identity Name=\"" + name + "\" Version=\"1.0.0.0\" appv:PackageId=\"" + packageId + "\" appv:VersionId=\"v-" + packageId + "\"/>"
                + "<Properties><DisplayName>" + name + "</DisplayName></Properties><appv:Extensions>");
            // shortcuts is read in pairs, file then target, so an odd count throws.
            for (int i = 0; i < shortcuts.Length; i += 2)
                manifest.Append("<appv:Extension Category=\"AppV.Shortcut\"><appv:Shortcut><appv:File>" + shortcuts[i]
                    + "</appv:File><appv:Target>" + shortcuts[i + 1] + "</appv:Target></appv:Shortcut></appv:Extension>");
            manifest.Append("</appv:Extensions></Package>");
            // The writer is disposed before the archive, which puts the manifest into the entry
            // before the zip closes.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open()))
                writer.Write(manifest);
            return path;
        }

        [Fact]
        public void ListsThePackagesUnderTheRootAndLeavesOutOtherFiles()
        {
            // The packages sit at different depths, which shows that the search goes into
            // subfolders.
            string notepad = MakePackage(@"a/notepad.appv", "Notepad Plus", "3f2a",
                @"[{Common Programs}]\Notepad Plus\Notepad Plus.lnk", @"[{AppVPackageRoot}]\Notepad\notepad.exe");
            string office = MakePackage(@"b/c/office.appv", "Office", "9c1b",
                @"[{Common Programs}]\Office\Word.lnk", @"[{ProgramFilesX86}]\Office\winword.exe",
                @"[{Common Programs}]\Office\Excel 2.0.lnk", @"[{ProgramFilesX86}]\Office\excel.exe");
            // broken.appv is not a zip and empty.appv is a zip without a manifest; both must be
            // left out.
            File.WriteAllText(Path.Combine(root, "broken.appv"), "no zip");
            using (ZipArchive zip = ZipFile.Open(Path.Combine(root, "empty.appv"), ZipArchiveMode.Create))
                zip.CreateEntry("readme.txt");

            var org = new AppVOrganizer(root, false);
            // The first read finds packages where none were known, so it returns true.
            Assert.True(org.UpdateData(false));
            org.CopyToUI();

            Assert.Equal(2, org.Applications.Count);
            AppVApplicationInfo first = org.getAppVInfo("3f2a");
            Assert.Equal("Notepad Plus", first.Name);
            Assert.Equal(notepad, first.PackagePath);
            Assert.Equal("v-3f2a", first.VersionId);
            ShortcutInfo shortcut = Assert.Single(first.Shortcuts);
            // The shortcut name is the .lnk file name without its folder or extension.
            Assert.Equal("Notepad Plus", shortcut.Name);
            Assert.Equal(@"[{AppVPackageRoot}]\Notepad\notepad.exe", shortcut.TargetPath);
            Assert.Equal("3f2a", shortcut.PackageId);

            AppVApplicationInfo second = org.getAppVInfo("9c1b");
            Assert.Equal(office, second.PackagePath);
            // Names keep their order and any inner dots: Excel 2.0.lnk loses only .lnk.
            Assert.Equal(new[] { "Word", "Excel 2.0" }, second.Shortcuts.Select(s => s.Name));
            Assert.Equal(@"[{ProgramFilesX86}]\Office\excel.exe", second.Shortcuts[1].TargetPath);
        }

        [Fact]
        public void UpdateDataTellsWhenPackagesAreAddedOrDeleted()
        {
            MakePackage("one.appv", "One", "1");
            var org = new AppVOrganizer(root, false);
            Assert.True(org.UpdateData(false));
            // A second read with nothing changed finds the same packages and returns false.
            Assert.False(org.UpdateData(false));

            string two = MakePackage(@"sub/two.appv", "Two", "2");
            Assert.True(org.UpdateData(false));
            Assert.False(org.UpdateData(false));
            org.CopyToUI();
            Assert.Equal(2, org.Applications.Count);

            File.Delete(two);
            // Deleting a file shrinks the list, so this read reports a change.
            Assert.True(org.UpdateData(false));
            org.CopyToUI();
            Assert.Equal("One", Assert.Single(org.Applications).Name);
        }

        [Fact]
        public void ChangePackageRootListsTheNewRootAndAMissingRootListsNothing()
        {
            MakePackage(@"old/one.appv", "One", "1");
            MakePackage(@"new/two.appv", "Two", "2");
            var org = new AppVOrganizer(Path.Combine(root, "missing"), false);
            // A missing root lists nothing, and nothing was listed before either, so the read
            // returns false.
            Assert.False(org.UpdateData(false));

            // ChangePackageRoot reads the new root at once, so CopyToUI shows it without a
            // separate UpdateData.
            Assert.True(org.ChangePackageRoot(Path.Combine(root, "old"), false));
            org.CopyToUI();
            Assert.Equal("One", Assert.Single(org.Applications).Name);

            Assert.True(org.ChangePackageRoot(Path.Combine(root, "new"), false));
            org.CopyToUI();
            Assert.Equal("Two", Assert.Single(org.Applications).Name);
            // Lookups go through Applications, which now holds only the package from the new root.
            Assert.Null(org.getAppVInfo("1"));
        }

        [Fact]
        public void PublishedToUserFollowsTheClientsIntegrationFolder()
        {
            // A new id keeps the integration folder apart from any real package's folder.
            string packageId = Guid.NewGuid().ToString();
            MakePackage("p.appv", "P", packageId);
            var org = new AppVOrganizer(root, false);
            org.UpdateData(false);
            org.CopyToUI();
            AppVApplicationInfo app = org.getAppVInfo(packageId);
            Assert.False(app.IsPublishedToUser);

            // The path is built the same way the class builds it, under the real local application
            // data folder.
            string integration = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "AppV", "Client", "Integration", packageId);
            Directory.CreateDirectory(integration);
            try
            {
                Assert.True(app.IsPublishedToUser);
                // Only the per-user folder exists, so global publishing stays false.
                Assert.False(app.IsPublishedGlobally);
            }
            finally
            {
                // The folder is removed even when an assertion fails, which leaves the user
                // profile as it was.
                Directory.Delete(integration);
            }
        }
    }
}
