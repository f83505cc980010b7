/*
 * Runs one hub process for every test in the hub collection and ends it after them. Parallel runs
 * are switched off for the whole assembly, so tests take turns with that process and with the
 * static settings and singletons they change. The constructor fills a temporary folder with a
 * settings file, small shell scripts and an XML data file naming free ports, applications and seed
 * rows. It then launches AtlasHub.exe under mono and blocks until the hub's output says it is
 * serving. Tests get adapters through WithModel or WithAdapter, read the hub's request lines from
 * Output, and use the static helpers for registry values, database notifications and ports.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Win32;
    using ZALNERO.Atlas.Interface;
    using Xunit;

    /// <summary>
    /// Binds the collection name used by the test classes to one shared HubFixture, which xUnit
    /// builds before the first of them and disposes after the last.
    /// </summary>
    [CollectionDefinition("hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }

    /// <summary>
    /// Runs stubs/AtlasHub as a separate process with a data file of the tests' own, and ends it
    /// after the tests.
    /// </summary>
    public class HubFixture : IDisposable
    {
        /// <summary>
        /// Application guids written into the data file: Tested lists KnownModule and NewModule,
        /// and only KnownModule has a Module row. Disabled is switched off, and Started and
        /// Selector point at scripts in the folder.
        /// </summary>
        public const string Tested = "5d0c0e1a-7b0a-4c55-9d41-0a8f6e3b2c11";
        public const string Disabled = "a7f1c3d2-4e5b-4a69-8c7d-1e2f3a4b5c6d";
        public const string Started = "c2b4d6e8-1a3c-4e5f-9a7b-3c5d7e9f1a2b";
        public const string Selector = "e4f6a8b0-2c4e-4a6b-8d0f-5a7c9e1b3d5f";
        public const string KnownModule = "11111111-2222-4333-8444-555555555555";
        public const string NewModule = "66666666-7777-4888-9999-aaaaaaaaaaaa";
        private readonly Process hub;

        public HubFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "atlas-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Folder);
            // The settings file names Selector as PatientSelector, and Selector is also the
            // application whose executable is selector.sh.
            File.WriteAllText(Path.Combine(this.Folder, "Settings.xml"), $"<Settings><PatientSelector>{Selector}</PatientSelector></Settings>");
            foreach (var name in new[] { "Login.exe", "started.sh", "selector.sh" })
            {
                // Each script writes its arguments to a file named after itself plus .args, so a
                // test can check what a launch passed. WaitForExit makes sure chmod has made the
                // script runnable before the hub starts.
                File.WriteAllText(Path.Combine(this.Folder, name), "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
                Process.Start(new ProcessStartInfo("chmod", "+x " + Path.Combine(this.Folder, name)) { UseShellExecute = false }).WaitForExit();
            }

            // Builds one Application element; modules is a space-separated list of module guids
            // and is empty by default.
            XElement App(string guid, string path, bool enabled, string modules = "") => new XElement(
                "Application", new XAttribute("Guid", guid), new XAttribute("ApplicationName", "App " + guid.Substring(0, 4)), new XAttribute("HardwareName", "Test"),
                new XAttribute("Manufacturer", "ZALNERO"), new XAttribute("ExecutablePath", path), new XAttribute("Argument", "-default"),
                new XAttribute("IsEnabled", enabled), new XAttribute("Modules", modules));
            // Each FreePort call yields its own port, and nothing in the fixture listens on the
            // DSN's port, which has a two-second connect timeout. In the seed rows, user 2 (the
            // UserId) has examiner 8 and group 1 only, and group 1's single permission row grants
            // read. Patient 3 has sessions 5 and 6, and 150 patients against a PageSize of 100
            // make the data service page.
            var data = new XElement(
                "Hub",
                new XAttribute("TcpPort", FreePort()), new XAttribute("DataPort", FreePort()), new XAttribute("PageSize", 100),
                new XAttribute("SettingsPath", "."), new XAttribute("Path", "."), new XAttribute("DsnString", $"Server=localhost,{FreePort()};Database=Atlas;Connect Timeout=2"),
                new XAttribute("ClinicId", 1), new XAttribute("UserId", 2), new XAttribute("ExaminerId", 8), new XAttribute("PatientId", 3), new XAttribute("SessionId", 5),
                new XElement(
                    "Applications",
                    App(Tested, string.Empty, true, KnownModule + " " + NewModule),
                    App(Disabled, string.Empty, false),
                    App(Started, Path.Combine(this.Folder, "started.sh"), true),
                    App(Selector, Path.Combine(this.Folder, "selector.sh"), true)),
                new XElement(
                    "Data",
                    XElement.Parse("<Clinic Id='1' />"),
                    XElement.Parse("<Group Id='1' />"),
                    XElement.Parse("<Examiner Id='7' />"),
                    XElement.Parse("<Examiner Id='8' />"),
                    XElement.Parse("<User Id='1' Groups='1' Examiner='7' />"),
                    XElement.Parse("<User Id='2' Groups='1' Examiner='8' />"),
                    XElement.Parse("<Permission Id='1' Code='4' />"),
                    XElement.Parse("<PermissionGroup GroupId='1' PermissionId='1' CanRead='true' />"),
                    XElement.Parse("<Session Id='5' />"),
                    XElement.Parse("<Session Id='6' />"),
                    XElement.Parse($"<Module Guid='{KnownModule}' ModuleName='Known' />"),
                    Enumerable.Range(1, 150).Select(id => new XElement("Patient", new XAttribute("Id", id), id == 3 ? new XAttribute("Sessions", "5 6") : null))));
            var file = Path.Combine(this.Folder, "hub.xml");
            data.Save(file);

            // The output handler runs on another thread. It first adds every line to Output, with
            // the final null stored as an empty string. It sets this event on the first line that
            // starts with AtlasHub serving.
            var ready = new ManualResetEventSlim();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AtlasHub.exe");
            // Standard output is redirected so the lines the hub prints can be collected, and the
            // data file path is its only argument after the executable.
            this.hub = new Process { StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" \"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true } };
            this.hub.OutputDataReceived += (sender, e) =>
            {
                this.Output.Enqueue(e.Data ?? string.Empty);
                if (e.Data?.StartsWith("AtlasHub serving") == true)
                    ready.Set();
            };
            this.hub.Start();
            // BeginOutputReadLine must follow Start, and the wait allows up to 60 seconds before
            // the fixture fails the whole collection.
            this.hub.BeginOutputReadLine();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), "The hub stand-in did not start.");
        }

        public string Folder { get; }

        /// <summary>
        /// What the hub has printed: a line per data service request.
        /// </summary>
        public ConcurrentQueue<string> Output { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Runs the test with the model of the application with this guid, on a thread with a
        /// SynchronizationContext as the adapter needs, and disposes the adapter.
        /// </summary>
        public void WithModel(string guid, Action<AdapterModel> test)
        {
            // The context is installed on the current thread and is still there after the call
            // returns.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var model = new AdapterModel(guid);
            // The adapter is disposed even when the test throws, and each call builds a new
            // AdapterModel.
            try
            {
                test(model);
            }
            finally
            {
                ((IDisposable)model.Adapter).Dispose();
            }
        }

        public void WithAdapter(string guid, Action<IAtlasAdapter> test)
        {
            this.WithModel(guid, model => test(model.Adapter));
        }

        /// <summary>
        /// Runs the action with a registry value of the hub's key set to this value, and puts the
        /// hub's value back.
        /// </summary>
        public static void WithRegistryValue(string name, string value, Action action)
        {
            // Opens the 32-bit view of the machine-wide key, creating it if absent, and the
            // earlier value is written back in finally.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Evrovex\Atlas"))
            {
                var saved = key.GetValue(name);
                key.SetValue(name, value);
                try
                {
                    action();
                }
                finally
                {
                    key.SetValue(name, saved);
                }
            }
        }

        /// <summary>
        /// Passes the adapter the hub's database notification, which the refused licence keeps
        /// from reaching it.
        /// </summary>
        public static void NotifyDatabaseConnected(IAtlasAdapter adapter, bool connected)
        {
            // Reflection finds the private handler by name, so renaming it or changing its
            // parameters in AtlasAdapter breaks this helper; the sender is passed as null.
            var handler = typeof(AtlasAdapter).GetMethod("InvokeDataBaseConnectionChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            handler.Invoke(adapter, new object[] { null, new GenericEventArgs<bool>(connected) });
        }

        public static int FreePort()
        {
            // Port 0 asks the system for any free loopback port. The listener is stopped at once,
            // so the port is free again but not held for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill ends the hub, and WaitForExit lets it let go of its files before the folder
            // with the scripts and the data file is deleted recursively.
            this.hub.Kill();
            this.hub.WaitForExit();
            Directory.Delete(this.Folder, true);
        }
    }
}
