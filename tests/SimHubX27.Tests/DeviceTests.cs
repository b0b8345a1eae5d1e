using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using X27BoardStandIn;
using Xunit;

namespace SimHubX27.Tests
{
    /// <summary>
    /// Drives X27DeviceManager the way X27Plugin joins it, against stand-in boards in HidSharp's
    /// device list. The list is global, so these tests share one class and run one at a time.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test installs an empty list and no
        /// board plugged by an earlier test stays visible.
        /// </summary>
        private readonly StandInDeviceList boards = StandInDeviceList.Install();
        private readonly X27DeviceManager manager = new X27DeviceManager();
        private readonly List<X27Device> connected = new List<X27Device>();
        private readonly List<X27Device> disconnected = new List<X27Device>();

        public DeviceTests()
        {
            manager.DeviceConnected += d => { lock (connected) connected.Add(d); };
            manager.DeviceDisconnected += d => { lock (disconnected) disconnected.Add(d); };
        }

        public void Dispose()
        {
            manager.Dispose();
        }

        /// <summary>
        /// Polls every 20 ms and fails the test with "timed out" once 5 s pass without the
        /// condition holding.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(20);
            }
        }

        private int Count(List<X27Device> events)
        {
            lock (events)
                return events.Count;
        }

        /// <summary>
        /// The boards are plugged before Start, and one connected event is awaited for each of
        /// them. The first of manager.Devices is returned, which is the only device when one board
        /// is plugged.
        /// </summary>
        private X27Device Connect(params StandInBoard[] plugged)
        {
            foreach (StandInBoard board in plugged)
                boards.Plug(board);
            manager.Start();
            WaitUntil(() => Count(connected) == plugged.Length);
            return manager.Devices.First();
        }

        [Fact]
        public void PluggedBoardIsFoundAndGetsOnlyChangedTargets()
        {
            StandInBoard board = new StandInBoard("SN1");
            X27Device device = Connect(board);
            Assert.Equal(("SN1", 1), (device.SerialNumber, device.FirmwareVersion));
            // Connecting already sent command 1 carrying the table for the highest needle speed,
            // which is also what made the board answer with its firmware version.
            Assert.Equal(X27Protocol.AccelerationTable(X27Protocol.MaxNeedleSpeed), board.AccelerationTable);

            int reports = board.ReportCount;
            device.QueuePositions(new[] { 100, -1, 5000, 200 });
            WaitUntil(() => board.Target(3) == 200);
            Assert.Equal(new[] { 100, -1, X27Protocol.MaxPosition, 200 }, Enumerable.Range(0, 4).Select(board.Target));
            // Exactly one more report means all four motors went out in one report. Motor 1 still
            // holding the board's initial -1 shows no slot was written for it, and 5000 arriving
            // as MaxPosition shows the position was clamped before sending.
            Assert.Equal(reports + 1, board.ReportCount);

            device.QueuePositions(new[] { 100, -1, 5000, 200 });
            device.QueuePositions(new[] { -1, 7, -1, -1 });
            WaitUntil(() => board.Target(1) == 7);
            Thread.Sleep(200);
            // Repeating the same positions sends nothing, so only the change to motor 1 adds a
            // report. The 200 ms pause gives a stray extra report time to show up before counting.
            Assert.Equal(reports + 2, board.ReportCount);
            Assert.Equal(1, Count(connected));
        }

        [Fact]
        public void NeedleSpeedAndRelayArriveAndDisposeSwitchesTheRelayOff()
        {
            StandInBoard board = new StandInBoard("SN2");
            X27Device device = Connect(board);

            device.QueueNeedleSpeed(0);
            device.QueueRelay(true);
            WaitUntil(() => board.RelayOn);
            WaitUntil(() => board.AccelerationTable.SequenceEqual(X27Protocol.AccelerationTable(0)));

            manager.Dispose();
            // This is checked with no waiting, so the relay-off write has to be done before
            // Dispose returns.
            Assert.False(board.RelayOn);
        }

        [Fact]
        public void BoardWithOtherOrSilentFirmwareGetsNoWrites()
        {
            StandInBoard other = new StandInBoard("V2", 2), silent = new StandInBoard("MUTE", -1);
            Connect(other, silent);
            // The silent board never answers command 1, so it is listed with firmware -1.
            Assert.Equal(new[] { -1, 2 }, manager.Devices.Select(d => d.FirmwareVersion).OrderBy(v => v));
            int[] reports = { other.ReportCount, silent.ReportCount };

            foreach (X27Device device in manager.Devices)
            {
                device.QueueRelay(true);
                device.QueueNeedleSpeed(1);
                device.QueuePositions(new[] { 10, 20, 30, 40 });
            }
            Thread.Sleep(300);
            manager.Dispose();
            // Neither board received anything after connecting, not even a relay-off when the
            // manager was disposed.
            Assert.Equal(reports, new[] { other.ReportCount, silent.ReportCount });
        }

        [Fact]
        public void UnpluggedOrFailingBoardIsLostAndAFailingOneIsReopened()
        {
            StandInBoard failing = new StandInBoard("F1"), leaving = new StandInBoard("U1");
            Connect(failing, leaving);

            failing.FailWrites = true;
            // The lower-case "f1" still finds the board whose serial is "F1".
            manager.FindAll("f1").Single().QueuePositions(new[] { 1, 2, 3, 4 });
            WaitUntil(() => Count(disconnected) == 1);
            Assert.Equal("F1", disconnected[0].SerialNumber);
            failing.FailWrites = false;
            WaitUntil(() => Count(connected) == 3);
            // Once writes work again the same board is opened anew, which gives a third connected
            // event.
            Assert.Equal("F1", connected[2].SerialNumber);

            boards.Unplug(leaving);
            WaitUntil(() => Count(disconnected) == 2);
            Assert.Equal("U1", disconnected[1].SerialNumber);
            Assert.Equal("F1", manager.Devices.Single().SerialNumber);
        }

        [Fact]
        public void BoardsSharingASerialAreEachTracked()
        {
            StandInBoard first = new StandInBoard("TWIN"), second = new StandInBoard("TWIN");
            Connect(first, second);

            X27Device[] twins = manager.FindAll("twin");
            Assert.Equal(2, twins.Length);
            Assert.NotEqual(twins[0].DevicePath, twins[1].DevicePath);
        }
    }
}
