using System;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;

namespace Quanotra.Partout.Telemetry.Client
{
    public static class TelemetryClient
    {
        public static bool SendTelemetry(string machine, string agent, string payload)
        {
            // The string payload is sent as UTF-8, which matches the charset declared in Put.
            return TelemetryClient.SendTelemetry (machine, agent, Encoding.UTF8.GetBytes (payload));
        }

        public static bool SendTelemetry(string machine, string agent, byte[] payload)
        {
            try
            {
                var server = TelemetryClient.GetServerRootUri ();
                // The values are escaped so that a "&" or "=" in them cannot add or split query
                // parameters.
                var parameters = string.Format ("telemetry/api-1/data?machine-id={0}&agent={1}", Uri.EscapeDataString (machine), Uri.EscapeDataString (agent));

                TelemetryClient.Put (server + parameters, payload);

                return true;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine (ex.Message);
                // Failures are traced and reported as false, so callers never see an exception
                // from sending.
                return false;
            }
        }

        public static string ProbeLicense(string machine, string agent, string license, string languageCode)
        {
            try
            {
                var server = TelemetryClient.GetServerRootUri ();
                var parameters = string.Format ("telemetry/api-1/probe?machine-id={0}&agent={1}&license={2}&lang={3}",
                                                Uri.EscapeDataString (machine),
                                                Uri.EscapeDataString (agent),
                                                Uri.EscapeDataString (license),
                                                Uri.EscapeDataString (languageCode));

                return TelemetryClient.Get (server + parameters);
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine (ex.Message);
                // On any failure this returns null rather than throwing.
                return null;
            }
        }

        public static void Put(string uri, byte[] payload)
        {
            WebRequest req = WebRequest.Create (uri);

            req.Method = "PUT";
            req.ContentType = "text/html;charset=utf-8";
            // ContentLength must equal the byte count written below, or the request stream rejects
            // the write.
            req.ContentLength = payload.Length;

            using (Stream stream = req.GetRequestStream ())
            {
                stream.Write (payload, 0, payload.Length);
                stream.Close ();
            }

            using (HttpWebResponse response = (HttpWebResponse) req.GetResponse ())
            {
                switch (response.StatusCode)
                {
                    // Only 200 counts as success. Any other status, including other 2xx codes,
                    // becomes an exception, which SendTelemetry turns into false.
                    case HttpStatusCode.OK:
                        return;

                    default:
                        throw new System.Exception(string.Format ("HTTP PUT failed with status {0}.\n{1}", response.StatusCode, response.StatusDescription));
                }
            }
        }

        public static string Get(string uri)
        {
            WebRequest req = WebRequest.Create (uri);

            req.Method = "GET";

            using (HttpWebResponse response = (HttpWebResponse) req.GetResponse ())
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // The response body is decoded as UTF-8 whatever charset the server
                        // declares.
                        using (StreamReader reader = new StreamReader (response.GetResponseStream (), Encoding.UTF8))
                        {
                            return reader.ReadToEnd ();
                        }

                    default:
                        throw new System.Exception (string.Format ("HTTP GET failed with status {0}.\n{1}", response.StatusCode, response.StatusDescription));
                }
            }
        }

        /// <summary>
        /// Every request path is appended to this root, so it must end with "/".
        /// </summary>
        private static string GetServerRootUri()
        {
            return Environment.GetEnvironmentVariable ("TELEMETRY_SERVER_ROOT") ?? "https://telemetry.example/";
        }
    }
}
