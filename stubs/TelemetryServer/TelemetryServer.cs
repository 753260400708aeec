//	Stand-in for the telemetry and licence server that TelemetryClient talks to, which cannot be
//	reached from here. It keeps what it receives for a caller in the same process and prints it.
//	The licence server it stands in for always refuses.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Quanotra.Stubs
{
    public class TelemetryServer : IDisposable
    {
        public TelemetryServer(string prefix)
        {
            this.listener = new HttpListener ();
            this.listener.Prefixes.Add (prefix);
            this.listener.Start ();
            new Thread (this.Serve) { IsBackground = true }.Start ();
        }

        public static void Main(string[] args)
        {
            using (new TelemetryServer (args[0]))
            {
                Console.WriteLine ("Serving {0}; press Enter to stop.", args[0]);
                Console.ReadLine ();
            }
        }

        //	Each report is { machine-id, agent, payload }; each probe is { machine-id, agent, license, lang }.

        public List<string[]> Reports { get; } = new List<string[]> ();
        public List<string[]> Probes { get; } = new List<string[]> ();

        public void Dispose()
        {
            this.listener.Close ();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;

                try
                {
                    context = this.listener.GetContext ();
                }
                catch (Exception)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    var body = this.Answer (context.Request);
                    var bytes = Encoding.UTF8.GetBytes (body ?? "");
                    response.StatusCode = body == null ? 404 : 200;
                    response.OutputStream.Write (bytes, 0, bytes.Length);
                }
            }
        }

        //	Returns the body of a 200 answer, or null for a 404.

        private string Answer(HttpListenerRequest request)
        {
            var query = request.QueryString;
            var route = request.HttpMethod + " " + request.Url.AbsolutePath;

            if (route == "PUT /telemetry/api-1/data")
            {
                using (var reader = new StreamReader (request.InputStream, Encoding.UTF8))
                {
                    this.Keep (this.Reports, "report", query["machine-id"], query["agent"], reader.ReadToEnd ());
                }
                return "";
            }

            if (route == "GET /telemetry/api-1/probe")
            {
                this.Keep (this.Probes, "probe", query["machine-id"], query["agent"], query["license"], query["lang"]);
                return "refused";
            }

            return null;
        }

        private void Keep(List<string[]> list, string kind, params string[] values)
        {
            lock (list)
            {
                list.Add (values);
            }
            Console.WriteLine ("{0}: {1}", kind, string.Join (" ", Array.ConvertAll (values, v => "[" + v + "]")));
        }

        private readonly HttpListener listener;
    }
}
