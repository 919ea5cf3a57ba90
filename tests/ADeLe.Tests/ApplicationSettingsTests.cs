/*
 * Checks that values saved through ApplicationSettings come back after LoadSettings, even after
 * other values were set in between.
 */
using System.Windows;
using Xunit;

namespace ADeLe.Tests
{
    public class ApplicationSettingsTests
    {
        [Fact]
        public void SavedSettingsAreLoadedBack()
        {
            ApplicationSettings.WindowSize = new Size(640, 480);
            ApplicationSettings.WindowLocation = new Point(12, 34);
            ApplicationSettings.PackageRoot = @"C:\Packages";
            ApplicationSettings.DisplayConsole = true;
            ApplicationSettings.UnpublishBeforeRemove = false;
            ApplicationSettings.LaunchChildrenAsNonAdmin = false;
            // This writes to the real user settings file of the test run.
            ApplicationSettings.SaveSettings();

            // Each property gets a different value, so the asserts can pass only if reloading
            // replaces all of them.
            ApplicationSettings.WindowSize = new Size(1, 1);
            ApplicationSettings.WindowLocation = new Point(5, 5);
            ApplicationSettings.PackageRoot = "other";
            ApplicationSettings.DisplayConsole = false;
            ApplicationSettings.UnpublishBeforeRemove = true;
            ApplicationSettings.LaunchChildrenAsNonAdmin = true;
            ApplicationSettings.LoadSettings();

            // Each value is compared with what was saved, not with what was set last.
            Assert.Equal(new Size(640, 480), ApplicationSettings.WindowSize);
            Assert.Equal(new Point(12, 34), ApplicationSettings.WindowLocation);
            Assert.Equal(@"C:\Packages", ApplicationSettings.PackageRoot);
            Assert.True(ApplicationSettings.DisplayConsole);
            Assert.False(ApplicationSettings.UnpublishBeforeRemove);
            Assert.False(ApplicationSettings.LaunchChildrenAsNonAdmin);
        }
    }
}
