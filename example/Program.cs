using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using SimHubX27;
using X27BoardStandIn;

namespace X27Example
{
    /// <summary>
    /// Does the host's part for one stand-in board: X27Example SERIAL RPM [RPM ...]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            PluginManager pluginManager = new PluginManager();
            X27Plugin plugin = new X27Plugin { PluginManager = pluginManager };
            StandInBoard board = new StandInBoard(args[0]);
            StandInDeviceList.Install().Plug(board);
            plugin.Init(pluginManager);

            X27ControllerSettings controller = null;
            WaitFor(() => (controller = plugin.Controllers.FirstOrDefault(c => c.SerialNumber == args[0] && c.IsConnected)) != null);
            // Gauge 1 shows RPM on a 0..8000 scale, as a user would set it on the settings page.
            X27MotorSettings gauge = controller.Motors[0];
            gauge.Enabled = true;
            gauge.Data = X27Data.Rpm;
            gauge.MinValue = 0;
            gauge.MaxValue = 8000;

            foreach (string rpm in args.Skip(1))
            {
                double value = double.Parse(rpm, CultureInfo.InvariantCulture);
                Update(plugin, pluginManager, new GameData { GameRunning = true, NewData = new StatusDataBase { Rpms = value } }, board, gauge.PositionFor(value));
                Console.WriteLine("RPM " + rpm + ": gauge 1 target " + board.Target(0));
            }

            Update(plugin, pluginManager, new GameData { GameRunning = false }, board, gauge.Steps[0].Position);
            Console.WriteLine("Game stopped: gauge 1 target " + board.Target(0));
            plugin.End(pluginManager);
            Console.WriteLine("Ended: relay " + (board.RelayOn ? "on" : "off"));
        }

        private static void Update(X27Plugin plugin, PluginManager pluginManager, GameData data, StandInBoard board, int expected)
        {
            plugin.DataUpdate(pluginManager, ref data);
            WaitFor(() => board.Target(0) == expected);
        }

        // The board is written from its own thread, so what it received is awaited, for 5 s at most.
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
        }
    }
}
