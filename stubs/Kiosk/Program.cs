// Stand-in for one self-service kiosk (see KioskServer.cs). Typed commands:
//   silent | alive             — close / reopen both endpoints (a dead kiosk)
//   incident <message>         — raise an incident block; clearIncident clears it
//   status                     — print the SSP blocker status
//   quit
using System;

namespace KioskStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var sspPort = IntArg(args, "--ssp-port", 6400);
            var tcpPort = IntArg(args, "--tcp-port", 7001);
            var kiosk = new KioskServer(sspPort, tcpPort, Console.Out);
            kiosk.Start();
            Console.WriteLine("Kiosk stand-in: SSP http://127.0.0.1:" + sspPort + ", plug-in TCP 127.0.0.1:" + tcpPort);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                var space = line.IndexOf(' ');
                var command = space < 0 ? line : line.Substring(0, space);
                var rest = space < 0 ? string.Empty : line.Substring(space + 1);
                switch (command)
                {
                    case "":
                        break;
                    case "quit":
                        kiosk.Dispose();
                        return 0;
                    case "silent":
                        kiosk.GoSilent();
                        Console.WriteLine("kiosk is silent");
                        break;
                    case "alive":
                        kiosk.Start();
                        Console.WriteLine("kiosk answers again");
                        break;
                    case "incident":
                        kiosk.RaiseIncident(rest);
                        Console.WriteLine(kiosk.Status());
                        break;
                    case "clearIncident":
                        kiosk.ClearIncident();
                        Console.WriteLine(kiosk.Status());
                        break;
                    case "status":
                        Console.WriteLine(kiosk.Status());
                        break;
                    default:
                        Console.WriteLine("unknown command: " + line);
                        break;
                }
            }

            kiosk.Dispose();
            return 0;
        }

        private static int IntArg(string[] args, string name, int fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var value) ? value : fallback;
        }
    }
}
