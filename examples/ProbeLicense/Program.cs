using System;
using Quanotra.Partout.Telemetry.Client;

namespace Quanotra.Examples.ProbeLicense
{
    public static class Program
    {
        //	Usage: ProbeLicense.exe <machine> <agent> <license> <language-code>

        public static void Main(string[] args)
        {
            var answer = TelemetryClient.ProbeLicense (args[0], args[1], args[2], args[3]);
            Console.WriteLine (answer ?? "null");
        }
    }
}
