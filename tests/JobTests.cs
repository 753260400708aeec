using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Quanotra.CresusUpdater;
using Quanotra.Partout.Telemetry.Client;
using Quanotra.Stubs;
using Quanotra.UpdaterPayload;
using Xunit;

// The tests change the current directory and environment variables, which are process-wide.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Quanotra.Telemetry.Tests
{
    //	Each test runs in a temp folder of its own: it is the current directory, where the relative
    //	"C:\ProgramData" lands, and XDG_DATA_HOME, which holds the per-user "Quanotra" settings
    //	folder. The server stand-in listens on a free loopback port and TELEMETRY_SERVER_ROOT
    //	points at it.

    public class JobTests : IDisposable
    {
        public JobTests()
        {
            Directory.CreateDirectory (this.settingsFolder);
            Directory.SetCurrentDirectory (this.temp);
            Environment.SetEnvironmentVariable ("XDG_DATA_HOME", this.temp);
            Environment.SetEnvironmentVariable ("TELEMETRY_SERVER_ROOT", this.root);
            this.server = new TelemetryServer (this.root);
        }

        public void Dispose()
        {
            this.server.Dispose ();
            Environment.SetEnvironmentVariable ("TELEMETRY_SERVER_ROOT", null);
            Environment.SetEnvironmentVariable ("XDG_DATA_HOME", this.oldDataHome);
            Directory.SetCurrentDirectory (this.oldDirectory);
            Directory.Delete (this.temp, true);
        }

        [Fact]
        public void CleanMachineReportsCleanWithLogAndMachineId()
        {
            new Engine ().Execute ();

            var report = Assert.Single (this.server.Reports);
            var id = File.ReadAllText (this.settingsFile).Trim ().Substring ("machine:".Length);
            Assert.Equal (id, report[0]);
            Assert.Equal ("lab1822clean", report[1]);
            var entries = report[2].Split ('|');
            Assert.StartsWith ("os-version: ", entries[0]);
            Assert.Contains ("machine: " + id, entries);
        }

        [Fact]
        public void InfectedMachineReportsEachHitButNotTheDecoy()
        {
            this.Stage ("7za.exe", @"Retefe\tor.exe", @"Retefe\socat.exe", @"Retefe\mytor.exe");

            // Opening the support page cannot work under Mono here; the report is sent before.
            Assert.Throws<Win32Exception> (() => new Engine ().Execute ());

            var report = Assert.Single (this.server.Reports);
            Assert.Equal ("lab1822virus", report[1]);
            var hits = report[2].Split ('|').Where (entry => entry.StartsWith ("retefe: ")).OrderBy (hit => hit);
            Assert.Equal (new[] { "retefe: " + Hit (@"Retefe\socat.exe"), "retefe: " + Hit (@"Retefe\tor.exe") }, hits);
        }

        [Fact]
        public void TorWithout7zaIsNotWalked()
        {
            this.Stage (@"Retefe\tor.exe");

            new Engine ().Execute ();

            var report = Assert.Single (this.server.Reports);
            Assert.Equal ("lab1822clean", report[1]);
            Assert.DoesNotContain ("retefe: ", report[2]);
        }

        [Fact]
        public void PipeInHitNameStaysOneEntry()
        {
            this.Stage ("7za.exe", @"a|b\tor.exe");

            Assert.Throws<Win32Exception> (() => new Engine ().Execute ());

            var entries = Assert.Single (this.server.Reports)[2].Split ('|');
            Assert.Contains ("retefe: " + Hit (@"a¦b\tor.exe"), entries);
        }

        [Fact]
        public void MachineIdIsMadeSavedAndLoadedAgain()
        {
            var settings = new GlobalSettings ();
            Assert.True (settings.Load ());
            Assert.NotEqual (Guid.Empty, settings.MachineGuid);

            var again = new GlobalSettings ();
            again.Load ();
            Assert.Equal (settings.MachineGuid, again.MachineGuid);
        }

        [Fact]
        public void LastMachineLineWins()
        {
            var last = Guid.NewGuid ();
            File.WriteAllLines (this.settingsFile, new[] { "machine:" + Guid.NewGuid (), "other", "machine:" + last });

            var settings = new GlobalSettings ();
            Assert.True (settings.Load ());
            Assert.Equal (last, settings.MachineGuid);
        }

        [Fact]
        public void MalformedMachineIdIsReplacedAndSaved()
        {
            File.WriteAllText (this.settingsFile, "machine:not-a-guid");

            var settings = new GlobalSettings ();
            Assert.True (settings.Load ());
            Assert.NotEqual (Guid.Empty, settings.MachineGuid);
            Assert.Equal ("machine:" + settings.MachineGuid, File.ReadAllText (this.settingsFile).Trim ());
        }

        [Fact]
        public void WithoutSettingsFolderTheIdStaysEmpty()
        {
            Directory.Delete (this.settingsFolder);

            var settings = new GlobalSettings ();
            Assert.False (settings.Load ());
            Assert.Equal (Guid.Empty, settings.MachineGuid);

            new Engine ().Execute ();
            Assert.Equal (Guid.Empty.ToString (), Assert.Single (this.server.Reports)[0]);
        }

        [Fact]
        public void SendTelemetryKeepsValuesIntact()
        {
            Assert.True (TelemetryClient.SendTelemetry ("m&a=1 x", "ag ent&=", "grüße ¦ 日本"));

            Assert.Equal (new[] { "m&a=1 x", "ag ent&=", "grüße ¦ 日本" }, Assert.Single (this.server.Reports));
        }

        [Fact]
        public void ProbeLicenseGetsTheRefusal()
        {
            Assert.Equal ("refused", TelemetryClient.ProbeLicense ("m&1", "a=b c", "KEY 1&2", "fr"));

            Assert.Equal (new[] { "m&1", "a=b c", "KEY 1&2", "fr" }, Assert.Single (this.server.Probes));
        }

        [Fact]
        public void ClientFailsQuietlyOnOtherStatusAndWhenNothingListens()
        {
            foreach (var root in new[] { this.root + "elsewhere/", "http://127.0.0.1:" + FreePort () + "/" })
            {
                Environment.SetEnvironmentVariable ("TELEMETRY_SERVER_ROOT", root);
                Assert.False (TelemetryClient.SendTelemetry ("m", "a", "p"));
                Assert.Null (TelemetryClient.ProbeLicense ("m", "a", "l", "fr"));
            }
        }

        private void Stage(params string[] names)
        {
            Directory.CreateDirectory (ProgramData);
            foreach (var name in names)
            {
                File.WriteAllText (Path.Combine (ProgramData, name), "");
            }
        }

        private static string Hit(string name)
        {
            return Path.Combine (ProgramData, name);
        }

        private static int FreePort()
        {
            var listener = new TcpListener (IPAddress.Loopback, 0);
            listener.Start ();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop ();
            return port;
        }

        private const string ProgramData = @"C:\ProgramData";

        private readonly string oldDirectory = Directory.GetCurrentDirectory ();
        private readonly string oldDataHome = Environment.GetEnvironmentVariable ("XDG_DATA_HOME");
        private readonly string temp = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ());
        private readonly string root = "http://127.0.0.1:" + FreePort () + "/";
        private readonly TelemetryServer server;

        private string settingsFolder => Path.Combine (this.temp, "Quanotra");
        private string settingsFile => Path.Combine (this.settingsFolder, "CresusUpdater (global).settings");
    }
}
