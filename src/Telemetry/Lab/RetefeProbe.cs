using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Globalization;

namespace Quanotra.Telemetry.Lab
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var engine = new UpdaterPayload.Engine();
            engine.Execute();
            Console.ReadLine();
        }
    }
}

namespace Quanotra.UpdaterPayload
{
    public class Engine : CresusUpdater.IPayloadEngine
    {
        public Engine()
        {
            this.labRoot = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData),  "cresus_lab1822");
            this.log = new List<string>();
        }

        public void SetParentProcess(System.Diagnostics.Process process, string path)
        {
        }

        public void Execute()
        {
            Trace.WriteLine ("Crésus Updater: executing lab1822");

            // This must run before the probe and the report, because it creates the settings that
            // ReportResult reads the machine id from.
            this.LogEnvironment ();

            // The tree is walked only when 7za.exe sits directly in the root, so a clean machine
            // avoids a full recursive scan of the folder.
            if (this.ProbeForRetefe ())
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine ("Retefe infection suspected");
                this.ReportResult ("lab1822virus");
                System.Diagnostics.Process.Start ("https://support.example/prudence-mail-infecte/");
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine ("Nothing suspect found");
                this.ReportResult("lab1822clean");
            }
        }

        private void ReportResult (string agent)
        {
            // The report is taken from a copy of the log at this moment, so later Log calls do not
            // change it.
            var content = new string[log.Count];
            log.CopyTo (content);

            // This falls back to Guid.Empty if LogEnvironment has not created the settings.
            var machine = this.settings?.MachineGuid ?? Guid.Empty;
            var payload = String.Join ("|", content);

            //	Send report.

            Quanotra.Partout.Telemetry.Client.TelemetryClient.SendTelemetry (machine.ToString (), agent, payload);
        }

        //	Logging

        private void LogEnvironment()
        {
            this.Log ("os-version: {0}", Environment.OSVersion.Version);
            this.Log ("os-name: {0}", Environment.OSVersion.VersionString);
            // This treats the presence of the x86 Program Files folder as the sign of a 64-bit
            // Windows.
            this.Log ("os-type: {0}", Directory.Exists (@"C:\Program Files (x86)") ? "x64" : "x86");

            this.settings = new CresusUpdater.GlobalSettings ();
            this.settings.Load ();

            this.Log ("machine: {0}", this.settings.MachineGuid);
        }

        //	Retefe checks

        private bool ProbeForRetefe()
        {
            bool infected = false;
            string root = @"C:\ProgramData";

            if (File.Exists(Path.Combine(root,  "7za.exe")))
            {
                try
                {
                    var exes = new List<string>();
                    this.CreateExeList (root, exes);

                    foreach (string file in exes)
                    {
                        // The leading backslash keeps names such as "mytor.exe" from matching.
                        // EndsWith here is case-sensitive, so "TOR.EXE" would not match.
                        if (file.EndsWith (@"\tor.exe") ||
                            file.EndsWith (@"\socat.exe"))
                        {
                            this.Log ("retefe: {0}", file);
                            // The loop does not stop at the first hit, so every matching file gets
                            // its own log line.
                            infected = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If the scan throws partway through, hits found so far stay flagged and the
                    // message is added to the report.
                    this.Log ("retefe: crashed while diagnosing");
                    this.Log (ex.Message);
                }
            }

            return infected;
        }

        private void CreateExeList(string root, List<string> exes)
        {
            try
            {
                // Files are added before subfolders are listed, so if listing fails, this folder's
                // files are still counted.
                string[] files = Directory.GetFiles (root, "*.exe");
                exes.AddRange (files);

                string[] dirs = Directory.GetDirectories (root);
                foreach (string dir in dirs)
                {
                    this.CreateExeList (dir, exes);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine (ex.Message);
            }
        }

        public void Log(string message)
        {
            // ReportResult joins entries with "|", so a raw pipe inside a message would split one
            // entry into two on the receiving side.
            this.log.Add (message.Replace ("|", "¦"));

            Trace.WriteLine (message);
            Console.WriteLine (message);
        }

        public void Log(string format, params object[] args)
        {
            // Invariant culture keeps numbers and versions formatted the same whatever the
            // machine's locale is.
            this.Log (string.Format (System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        private readonly string labRoot;
        private readonly List<string> log;
        private CresusUpdater.GlobalSettings settings;
    }
}

namespace Quanotra.CresusUpdater
{
    public class GlobalSettings
    {
        public GlobalSettings()
        {
            var path = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
            path = System.IO.Path.Combine (path, "Quanotra");
            // Both locations use the same file name, under the common and the per-user data
            // folders.
            this.path = System.IO.Path.Combine (path, GlobalSettings.Filename);
            var userpath = Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
            userpath = System.IO.Path.Combine (userpath, "Quanotra");
            this.userPath = System.IO.Path.Combine (userpath, GlobalSettings.Filename);
        }
        
        
        public Guid MachineGuid
        {
            get
            {
                return this.machineGuid;
            }
        }

        /// <summary>
        /// The machine-wide file is tried before the per-user one, and only one of them is read.
        /// </summary>
        public bool Load()
        {
            var guidPrefix = "machine:";

            try
            {
                if (System.IO.File.Exists (this.path))
                {
                    this.LoadMachineId (guidPrefix, this.path);
                }

                else if (System.IO.File.Exists (this.userPath))
                {
                    this.LoadMachineId (guidPrefix, this.userPath);
                }
            }
            catch (System.Exception ex)
            {
                // A line with a malformed GUID throws and lands here. An id set by an earlier line
                // in the file is kept.
                System.Diagnostics.Trace.WriteLine ("Exception: " + ex.Message);
            }

            // An id that was loaded is never written back. Only a freshly generated one is saved.
            if (this.machineGuid == Guid.Empty)
            {
                //	We did not succeed (setting file does not exist, or content corrupted):
                //	immediately generate a new GUID and try to store it.

                this.machineGuid = Guid.NewGuid ();

                try
                {
                    this.SaveMachineId (guidPrefix, this.path);
                }
                catch (System.Exception)
                {
                    try
                    {
                        this.SaveMachineId (guidPrefix, this.userPath);
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine ("Exception: " + ex.Message);
                        // If neither file could be written, the id is dropped, so Load returns
                        // false. The next run then does not reuse an id that was never stored.
                        this.machineGuid = Guid.Empty;
                    }
                }
            }

            return this.machineGuid != Guid.Empty;
        }

        private void SaveMachineId(string prefix, string path)
        {
            var lines = new List<string> ();
            lines.Add (prefix + this.machineGuid.ToString ());

            System.IO.File.WriteAllLines (path, lines.ToArray ());
        }

        private void LoadMachineId(string prefix, string path)
        {
            var lines = System.IO.File.ReadAllLines (path);

            foreach (var line in lines)
            {
                // Every matching line is parsed, so the last "machine:" line in the file wins.
                if (line.StartsWith (prefix))
                {
                    this.machineGuid = new Guid (line.Substring (prefix.Length));
                }
            }
        }


        private static readonly string Filename = "CresusUpdater (global).settings"; // machine guid is shared inside the machine

        private readonly string path;
        private readonly string userPath;

        private Guid machineGuid;
    }

    public interface IPayloadEngine
    {
        void SetParentProcess(Process process, string path);
        void Execute();
    }
}
