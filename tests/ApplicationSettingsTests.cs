/*
 * Tests ApplicationSettings against the App.Config file in the machine-wide common application
 * data folder. Each test runs through WithoutAppConfig, which deletes that folder first so Load
 * starts from nothing. When the test ends, WithoutAppConfig deletes whatever the test wrote and
 * writes back the bytes of any App.Config that was there before.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using System.IO;
    using Xunit;

    /// <summary>
    /// xUnit never runs tests of one collection in parallel, so these tests don't overlap with the
    /// other classes in the "hub" collection.
    /// </summary>
    [Collection("hub")]
    public class ApplicationSettingsTests
    {
        /// <summary>
        /// Shared by every process on the machine, which is why the tests save and restore the
        /// App.Config it holds.
        /// </summary>
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evrovex", "ATLAS");

        [Fact]
        public void SettingsAreKeptByNameAndSurviveSaveAndLoadInANewFolder()
        {
            this.WithoutAppConfig(() =>
            {
                var settings = ApplicationSettings.Load();
                Assert.Equal(0, settings.Count);

                var pageSize = new Setting("PageSize", "1");
                settings.Add(pageSize);
                settings.Add(new Setting("Culture", "de"));
                // Names are compared without regard to case, so "PAGESIZE" counts as a duplicate
                // of "PageSize" and Add refuses it.
                Assert.Throws<InvalidDataException>(() => settings.Add(new Setting("PAGESIZE", "2")));
                Assert.True(settings.Contains("pagesize"));
                Assert.True(settings.Contains(pageSize));
                Assert.Equal(1, settings.IndexOf("CULTURE"));
                Assert.Equal(-1, settings.IndexOf("Missing"));

                // Assigning through the indexer stores the value as text, so the int 9 is read
                // back as "9" after the save and load.
                settings["PageSize"] = 9;
                // Assigning to a name that has no setting adds nothing: the read below gives null
                // and the saved file still holds only two settings.
                settings["Missing"] = "x";
                Assert.Null(settings["Missing"]);
                settings.Save();

                var loaded = ApplicationSettings.Load();
                Assert.Equal(2, loaded.Count);
                Assert.Equal("9", loaded["pagesize"]);
                // Settings keep the order they were added in across Save and Load.
                Assert.Equal("PageSize", loaded.Settings[0].Name);

                // Remove and Clear act on the in-memory list only; nothing is saved after them.
                Assert.True(settings.Remove(pageSize));
                Assert.False(settings.Contains("PageSize"));
                settings.Clear();
                Assert.Equal(0, settings.Count);
            });
        }

        [Fact]
        public void LoadOfAnUnreadableFileFailsAndLeavesTheFile()
        {
            this.WithoutAppConfig(() =>
            {
                Directory.CreateDirectory(Folder);
                // Unclosed XML, so the file cannot be read.
                File.WriteAllText(Path.Combine(Folder, "App.Config"), "<ApplicationSettings><Settings>");
                Assert.Throws<InvalidOperationException>(() => ApplicationSettings.Load());
                // Load must leave the unreadable file as it was rather than replacing it with
                // empty settings.
                Assert.Equal("<ApplicationSettings><Settings>", File.ReadAllText(Path.Combine(Folder, "App.Config")));
            });
        }

        /// <summary>
        /// Runs the test with no settings folder, as on a new machine, and puts back what was there.
        /// </summary>
        private void WithoutAppConfig(Action test)
        {
            var file = Path.Combine(Folder, "App.Config");
            // The old bytes are read before the folder is deleted, since the delete takes the file
            // with it.
            var saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            try
            {
                test();
            }
            finally
            {
                // Removes whatever the test wrote before writing back the original file, so a
                // test's own App.Config never survives it.
                Directory.Delete(Folder, true);
                if (saved != null)
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllBytes(file, saved);
                }
            }
        }
    }
}
