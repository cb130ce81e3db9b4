// Stand-in for the Nakama server process of the game's backend:
//   dotnet run --project stubs/NakamaServer -- [--port 7350] [--game-server 127.0.0.1:7777] [--maps DIR] [--no-inventory]
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace HexaWars.NakamaServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 7350;
            string gameServer = "127.0.0.1:7777";
            string maps = null;
            bool inventory = true;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    // Nakama itself takes its API port as --socket.port (7350 by default); this
                    // stub reads --port instead.
                    case "--port" when int.TryParse(value, out port):
                    case "--game-server" when (gameServer = value) != null:
                    case "--maps" when (maps = value) != null:
                        i++;
                        break;
                    case "--no-inventory":
                        inventory = false;
                        break;
                    default:
                        Console.Error.WriteLine("usage: NakamaServer [--port 7350] [--game-server HOST:PORT] [--maps DIR] [--no-inventory]");
                        return 2;
                }
            }

            using NakamaStandIn server = NakamaStandIn.Start(port, gameServer, maps, inventory);
            Console.WriteLine($"Nakama stand-in on http://{server.Host}:{server.Port} (server key \"{server.Backend.ServerKey}\"), "
                + $"game server {server.Backend.GameServerHost}:{server.Backend.GameServerPort}, maps {server.Backend.MapsDir}, "
                + $"inventory {(server.Backend.InventoryEnabled ? "on" : "off")}. Ctrl+C (or SIGTERM) stops it.");
            var stop = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context =>
            {
                context.Cancel = true;
                stop.Set();
            });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            });
            stop.Wait();
            return 0;
        }
    }
}
