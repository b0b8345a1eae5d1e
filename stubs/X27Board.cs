// Stands in for X27 controller boards (USB HID, VID 0x04D8, PID 0x1EE3), which no machine here
// has: the board's side of the protocol that X27Device and X27Protocol speak, and a HidSharp
// device list holding the plugged stand-in boards in place of the platform's own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HidSharp;

namespace X27BoardStandIn
{
    /// <summary>
    /// Only the slice of a real board that the host side drives is modelled: command 1 takes an
    /// acceleration table and answers with the firmware version, commands 4 and 5 set the relay,
    /// command 6 takes a new table, and any other command byte is read as 4-byte position slots.
    /// Feature reports are refused with NotSupportedException.
    /// </summary>
    public sealed class StandInBoard : HidDevice
    {
        private const int ReportLength = 65;
        private static int nextPath;
        private readonly object sync = new object();
        private readonly string devicePath = "standin-x27-" + Interlocked.Increment(ref nextPath);
        private readonly string serial;
        private readonly int[] targets = { -1, -1, -1, -1 };
        private BlockingCollection<byte[]> inputReports = new BlockingCollection<byte[]>();
        private bool relayOn;
        private byte[] accelerationTable;
        private int reportCount;

        /// <summary>
        /// A negative firmware version makes a board that never answers.
        /// </summary>
        public StandInBoard(string serial, int firmwareVersion = 1)
        {
            this.serial = serial;
            FirmwareVersion = firmwareVersion;
        }

        public int FirmwareVersion { get; }

        /// <summary>
        /// Writes fail with IOException while this is set, as they do on an unplugged board.
        /// </summary>
        public bool FailWrites { get; set; }

        public bool RelayOn { get { lock (sync) return relayOn; } }
        public byte[] AccelerationTable { get { lock (sync) return accelerationTable; } }
        public int ReportCount { get { lock (sync) return reportCount; } }
        public int Target(int motor) { lock (sync) return targets[motor]; }

        public override string DevicePath => devicePath;
        public override int VendorID => 0x04D8;
        public override int ProductID => 0x1EE3;
        public override int ReleaseNumberBcd => 0x0100;
        public override string GetFileSystemName() => devicePath;
        public override string GetSerialNumber(GetStringFlags flags) => serial;
        public override int GetMaxInputReportLength() => ReportLength;
        public override int GetMaxOutputReportLength() => ReportLength;
        public override int GetMaxFeatureReportLength() => 0;

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            inputReports = new BlockingCollection<byte[]>();
            return new Stream(this);
        }

        /// <summary>
        /// Byte 0 is the report id and byte 1 the command; commands 0 and 3 come in 4-byte slots.
        /// </summary>
        private void Receive(byte[] report)
        {
            if (FailWrites)
                throw new IOException("The stand-in board " + serial + " is not answering writes.");
            lock (sync)
            {
                reportCount++;
                switch (report[1])
                {
                    case 1:
                        accelerationTable = Slice(report, 2, 15);
                        if (FirmwareVersion >= 0)
                            inputReports.Add(new byte[] { 0, 1, (byte)FirmwareVersion });
                        break;
                    case 4:
                    case 5:
                        relayOn = report[1] == 4;
                        break;
                    case 6:
                        accelerationTable = Slice(report, 2, 15);
                        break;
                    default:
                        for (int offset = 1; offset + 3 < report.Length; offset += 4)
                        {
                            if (report[offset] == 3)
                                targets[report[offset + 1]] = (report[offset + 2] << 8) | report[offset + 3];
                        }
                        break;
                }
            }
        }

        private static byte[] Slice(byte[] data, int start, int count)
        {
            byte[] slice = new byte[count];
            Array.Copy(data, start, slice, 0, count);
            return slice;
        }

        private sealed class Stream : HidStream
        {
            private readonly StandInBoard board;

            public Stream(StandInBoard board) : base(board) { this.board = board; }

            public override int ReadTimeout { get; set; } = Timeout.Infinite;
            public override int WriteTimeout { get; set; } = Timeout.Infinite;

            public override int Read(byte[] buffer, int offset, int count)
            {
                byte[] report;
                if (!board.inputReports.TryTake(out report, ReadTimeout))
                    throw new TimeoutException("The stand-in board sent no report.");
                int length = Math.Min(count, report.Length);
                Array.Copy(report, 0, buffer, offset, length);
                return length;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                board.Receive(Slice(buffer, offset, count));
            }

            public override void GetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override void SetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }

    public sealed class StandInDeviceList : DeviceList
    {
        private readonly List<StandInBoard> boards = new List<StandInBoard>();

        /// <summary>
        /// Puts a new list in place as HidSharp's DeviceList.Local, whose setter is private.
        /// </summary>
        public static StandInDeviceList Install()
        {
            StandInDeviceList list = new StandInDeviceList();
            typeof(DeviceList).GetProperty("Local").GetSetMethod(true).Invoke(null, new object[] { list });
            return list;
        }

        public override bool AreDriversBeingInstalled => false;

        /// <summary>
        /// Only boards passed to Plug are listed, so no HID device the machine really has is seen
        /// while this list is installed, unlike HidSharp's own local list, which enumerates the
        /// platform's devices.
        /// </summary>
        public override IEnumerable<Device> GetAllDevices()
        {
            lock (boards)
                return boards.ToArray();
        }

        public void Plug(StandInBoard board)
        {
            lock (boards)
                boards.Add(board);
            RaiseChanged();
        }

        public void Unplug(StandInBoard board)
        {
            lock (boards)
                boards.Remove(board);
            RaiseChanged();
        }
    }
}
