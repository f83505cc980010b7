// Stand-in for the suite's hub and its data service: started with the path of an XML data file, it
// writes the registry values that the suite's installer writes, hosts its IApplicationServer through
// the library's TcpServerConnection and serves the data service on this machine.
namespace ZALNERO.Atlas.Hub
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Win32;
    using ZALNERO.Atlas.Adapter.Remoting;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AtlasHub.exe DATAFILE");
                return 2;
            }

            var file = Path.GetFullPath(args[0]);
            var folder = Path.GetDirectoryName(file);
            var hub = XDocument.Load(file).Root;
            string FullPath(string name) => Path.GetFullPath(Path.Combine(folder, (string)hub.Attribute(name) ?? "."));

            var controlServiceUrl = $"tcp://localhost:{(int)hub.Attribute("TcpPort")}/ApplicationServer";
            var dataServiceUrl = $"http://localhost:{(int)hub.Attribute("DataPort")}/Atlas.svc/";

            ApplicationServer.DataService = new DataServiceHost(dataServiceUrl, (int)hub.Attribute("PageSize"), hub.Element("Data"));
            ApplicationServer.Settings = new ServiceSettings(FullPath("SettingsPath"), (string)hub.Attribute("DsnString"));
            ApplicationServer.Applications = hub.Element("Applications").Elements().Select(a => new HubApplication(a)).ToList();
            ApplicationServer.ClinicId = (int)hub.Attribute("ClinicId");
            ApplicationServer.UserId = (int)hub.Attribute("UserId");
            ApplicationServer.ExaminerId = (int)hub.Attribute("ExaminerId");
            ApplicationServer.PatientId = (int)hub.Attribute("PatientId");
            ApplicationServer.SessionId = (int)hub.Attribute("SessionId");

            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Evrovex\Atlas"))
            {
                key.SetValue("ControlServiceUrl", controlServiceUrl);
                key.SetValue("DataServiceUrl", dataServiceUrl);
                key.SetValue("Path", FullPath("Path"));
            }

            ApplicationServer.DataService.Start();
            TcpServerConnection.Instance.Start("AtlasHub", "ApplicationServer", (int)hub.Attribute("TcpPort"));
            if (!TcpServerConnection.Instance.IsRunning)
            {
                Console.Error.WriteLine("The remoting server did not start.");
                return 1;
            }

            TcpServerConnection.Instance.Host<ApplicationServer>(TcpServerConnection.InstanceType.Singleton);
            Console.WriteLine($"AtlasHub serving {controlServiceUrl} and {dataServiceUrl}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
