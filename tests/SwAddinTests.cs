using System.IO;
using System.Linq;
using Microsoft.Win32;
using SolidWorksHost;
using Xunit;

namespace MileTia.Tests
{
    /// <summary>
    /// Runs SwAddin as the SolidWorks stand-in joins it: registered from its assembly, loaded from
    /// the registry, and handed the stand-in's COM application object.
    /// </summary>
    public class SwAddinTests
    {
        /// <summary>
        /// The GUID is the add-in class's ID, under which registration is expected to write both
        /// the add-in key and the startup flag.
        /// </summary>
        const string AddinKey = @"SOFTWARE\SolidWorks\Addins\{bf3ce918-0acf-4751-aa9f-8ceb4e13efc0}";
        const string StartupKey = @"Software\SolidWorks\AddInsStartup\{bf3ce918-0acf-4751-aa9f-8ceb4e13efc0}";
        string addinPath = typeof(SwAddin).Assembly.Location;
        /// <summary>
        /// A new application for each test, so the first add-in loaded always gets cookie 1; the
        /// template is what the application answers for the default part template.
        /// </summary>
        Application app = new Application("/tmp/part.prtdot");

        public SwAddinTests()
        {
            Converter.Install();
            Program.Register(addinPath, true);
        }

        [Fact]
        public void RegisterWritesBothKeysAndUnregisterRemovesThem()
        {
            using (RegistryKey addin = Registry.LocalMachine.OpenSubKey(AddinKey))
            {
                // The add-in key's default value is 0 while the startup flag is 1, and the flag is
                // what LoadAddins checks before it loads the add-in.
                Assert.Equal(0, addin.GetValue(""));
                Assert.Equal("AlnoNor Solidworks DWF Exporter", addin.GetValue("Description"));
                Assert.Equal("MileTia", addin.GetValue("Title"));
            }
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(StartupKey).GetValue(""));

            // Unregistering calls the add-in's unregister function, which must remove both keys.
            Program.Register(addinPath, false);
            Assert.Null(Registry.LocalMachine.OpenSubKey(AddinKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(StartupKey));
        }

        [Fact]
        public void LoadMakesTheGroupWithItsIconsAndOneTabPerDocumentType()
        {
            app.LoadAddins();
            // Cookie 1 holds the command manager of the add-in that LoadAddins connected.
            CommandGroup group = app.CommandManagers[1].Groups[SwAddin.mainCmdGroupID];
            Assert.Equal("AlnoNor DWF Exporter", group.Title);
            Assert.Equal(new[] { "Export to DWF", "Register", "About" }, group.Items.Select(i => i.Name));
            Assert.True(group.Active && group.HasMenu && group.HasToolbar);
            Assert.All(new[] { group.LargeIconList, group.SmallIconList, group.LargeMainIcon, group.SmallMainIcon }, icon => Assert.True(File.Exists(icon)));
            // One tab each for assembly, part and drawing, in that order, and each tab has a
            // single box holding the group's three command IDs.
            Assert.Equal(new[] { 2, 1, 3 }, app.Tabs.Select(t => t.DocType));
            Assert.All(app.Tabs, t => Assert.Equal(group.Items.Select(i => i.CommandID), t.Boxes.Single().CommandIDs));

            // A second add-in in the same application finds the tabs already there, so no tab or
            // box is added. Its own manager numbers commands from 1 again, so the IDs still match.
            app.Load(new SwAddin());
            Assert.Equal(3, app.Tabs.Count);
            Assert.All(app.Tabs, t => Assert.Equal(group.Items.Select(i => i.CommandID), t.Boxes.Single().CommandIDs));
        }

        [Fact]
        public void SavedIDsThatDoNotMatchResetTheGroup()
        {
            // Activate saves the item user IDs joined by commas, and the test expects 0,1,2 to
            // match this add-in's three items; a match leaves IgnorePreviousVersion false.
            Registry.SetValue(CommandManager.GroupsKey, SwAddin.mainCmdGroupID.ToString(), "0,1,2");
            int cookie = app.Load(new SwAddin());
            Assert.False(app.CommandManagers[cookie].Groups[SwAddin.mainCmdGroupID].IgnorePreviousVersion);

            // One ID differs, so the group is created with IgnorePreviousVersion set and built
            // afresh.
            Registry.SetValue(CommandManager.GroupsKey, SwAddin.mainCmdGroupID.ToString(), "0,1,5");
            cookie = app.Load(new SwAddin());
            Assert.True(app.CommandManagers[cookie].Groups[SwAddin.mainCmdGroupID].IgnorePreviousVersion);
        }

        [Fact]
        public void ExportToDwfSavesACopyOfThePartOrDrawingAndStartsTheConverterOnIt()
        {
            // The export writes its copy to AlnoNorSldWrks in the temp folder, with the model's
            // extension; the copy is deleted first so that the content check reads this run's
            // copy.
            File.WriteAllText("/tmp/model.sldprt", "part");
            string copy = Path.GetTempPath() + "AlnoNorSldWrks.sldprt";
            File.Delete(copy);
            app.LoadAddins();
            app.Open("/tmp/model.sldprt");

            Assert.Equal("-extExport " + copy, Converter.Logged(() => app.RunCommand("Export to DWF")));
            Assert.Equal("part", File.ReadAllText(copy));

            // A drawing is exported the same way and keeps its own extension.
            File.WriteAllText("/tmp/model.slddrw", "drawing");
            app.Open("/tmp/model.slddrw");
            Assert.Equal("-extExport " + Path.GetTempPath() + "AlnoNorSldWrks.slddrw", Converter.Logged(() => app.RunCommand("Export to DWF")));
        }

        [Fact]
        public void RegisterAndAboutStartTheConverterWithTheirSwitches()
        {
            app.LoadAddins();
            Assert.Equal("-register", Converter.Logged(() => app.RunCommand("Register")));
            Assert.Equal("-about", Converter.Logged(() => app.RunCommand("About")));
        }

        [Fact]
        public void UnloadRemovesTheGroupAndItsIconFiles()
        {
            app.LoadAddins();
            CommandGroup group = app.CommandManagers[1].Groups[SwAddin.mainCmdGroupID];
            SwAddin addin = (SwAddin)app.Addins[1];

            // Disconnecting removes the group, deletes the icon files written on connect and drops
            // the application object.
            Assert.True(addin.DisconnectFromSW());
            Assert.Empty(app.CommandManagers[1].Groups);
            Assert.False(File.Exists(group.LargeIconList));
            Assert.Null(addin.SwApp);
        }
    }
}
