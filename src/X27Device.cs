/*
 * Drives one X27 gauge controller over HID. Open queries the firmware and starts a background
 * writer thread. After that, the Queue methods only record the latest requested positions, needle
 * speed and relay state under a lock and wake the writer. The writer drains those values and sends
 * relay and acceleration reports, then one combined position report that skips motors whose target
 * has not changed. An IOException, TimeoutException or ObjectDisposedException on the writer ends
 * its loop and raises Faulted from the writer thread. Dispose stops and joins the writer, switches
 * the relay off if the device was still running with supported firmware, and closes the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HidSharp;
using SimHub.Logging;

namespace SimHubX27
{
    internal sealed class X27Device : IDisposable
    {
        private readonly HidDevice hidDevice;
        private readonly object sync = new object();
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        /// <summary>
        /// Targets waiting for the writer, one per motor, where -1 means nothing pending. Several
        /// QueuePositions calls before the writer wakes collapse into the latest value per motor.
        /// </summary>
        private readonly int[] pendingPositions = { -1, -1, -1, -1 };
        /// <summary>
        /// Last target actually written per motor, used to skip unchanged motors. It starts at -1
        /// so the first target for each motor is always sent.
        /// </summary>
        private readonly int[] lastSentPositions = { -1, -1, -1, -1 };
        private HidStream stream;
        private int reportLength;
        private Thread worker;
        private volatile bool running;
        /// <summary>
        /// Null here and -1 in pendingRelay mean no pending change; the writer resets both after
        /// taking them.
        /// </summary>
        private byte[] pendingAcceleration;
        private int pendingRelay = -1;

        public X27Device(HidDevice hidDevice)
        {
            this.hidDevice = hidDevice;
            DevicePath = hidDevice.DevicePath;
            SerialNumber = ReadSerial(hidDevice);
        }

        public string DevicePath { get; }
        public string SerialNumber { get; }
        public int FirmwareVersion { get; private set; } = -1;
        public bool FirmwareOk { get { return FirmwareVersion == X27Protocol.RequiredFirmwareVersion; } }
        public event Action<X27Device> Faulted;

        public bool Open()
        {
            if(!hidDevice.TryOpen(out stream))
            {
                return false;
            }

            // The 300 ms read timeout makes the firmware query throw TimeoutException and retry
            // instead of blocking on a silent device.
            stream.ReadTimeout = 300;
            stream.WriteTimeout = 500;
            // Reports are at least 17 bytes, a report ID plus four 4-byte motor slots, so a full
            // position payload fits even if the device reports a shorter output length.
            reportLength = Math.Max(hidDevice.GetMaxOutputReportLength(), 1 + X27Protocol.SlotSize * X27Protocol.MotorCount);
            // Queried before the writer starts, so the query has the stream to itself; FirmwareOk
            // then gates every write the writer makes.
            FirmwareVersion = QueryFirmwareVersion();
            running = true;
            worker = new Thread(WriterLoop) { IsBackground = true, Name = "X27 writer " + SerialNumber };
            worker.Start();
            return true;
        }

        /// <summary>
        /// Entries below zero leave that motor's pending target as it is; the others are capped at
        /// MaxPosition, so 5000 becomes 3779. positions must hold at least MotorCount entries.
        /// </summary>
        public void QueuePositions(int[] positions)
        {
            lock(sync)
            {
                for(int i = 0; i < X27Protocol.MotorCount; i++)
                {
                    if(positions[i] >= 0)
                    {
                        pendingPositions[i] = Math.Min(positions[i], X27Protocol.MaxPosition);
                    }
                }
            }

            signal.Set();
        }

        public void QueueNeedleSpeed(int needleSpeed)
        {
            lock(sync)
            {
                // The table is built on the caller's thread; only the latest one queued before the
                // writer wakes is sent.
                pendingAcceleration = X27Protocol.AccelerationTable(needleSpeed);
            }

            signal.Set();
        }

        public void QueueRelay(bool on)
        {
            lock(sync)
            {
                pendingRelay = on ? 1 : 0;
            }

            signal.Set();
        }

        private int QueryFirmwareVersion()
        {
            byte[] input = new byte[Math.Max(hidDevice.GetMaxInputReportLength(), 3)];
            // 16 bytes: the command at index 0 and the 15-byte table for the fastest needle speed
            // at indexes 1 to 15.
            byte[] command = new byte[1 + 1 + 2 + X27Protocol.MotorCount + X27Protocol.MotorCount * 2];
            command[0] = X27Protocol.CmdReadVersionAndSetAccelerationTable;
            Array.Copy(X27Protocol.AccelerationTable(X27Protocol.MaxNeedleSpeed), 0, command, 1, 15);

            // Up to three attempts. A read timeout abandons the current attempt and resends the
            // query, while an IOException gives up at once; -1 means no valid reply.
            for(int retry = 0; retry < 3; retry++)
            {
                try
                {
                    Write(command);
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(600);
                    while(DateTime.UtcNow < deadline)
                    {
                        int length = stream.Read(input, 0, input.Length);
                        // Index 0 of input is the report ID. A reply counts only if it echoes the
                        // query command at index 1, and then index 2 holds the version; other
                        // reports are read past until the 600 ms deadline.
                        if(length >= 3 && input[1] == X27Protocol.CmdReadVersionAndSetAccelerationTable)
                        {
                            return input[2];
                        }
                    }
                }
                catch(TimeoutException)
                {
                }
                catch(IOException exception)
                {
                    Current.Warn("X27 " + SerialNumber + ": firmware query failed: " + exception.Message);
                    return -1;
                }
            }

            return -1;
        }

        private void WriterLoop()
        {
            int[] pending = new int[X27Protocol.MotorCount];
            while(running)
            {
                // Wakes on any Queue call or on Dispose, or after one second; after a plain
                // timeout the drained values are all empty and nothing gets written.
                signal.WaitOne(1000);
                if(!running)
                {
                    break;
                }

                byte[] acceleration;
                int relay;
                // Pending values are swapped out under the lock so that Queue callers never wait
                // on device I/O.
                lock(sync)
                {
                    for(int i = 0; i < X27Protocol.MotorCount; i++)
                    {
                        pending[i] = pendingPositions[i];
                        pendingPositions[i] = -1;
                    }

                    acceleration = pendingAcceleration;
                    pendingAcceleration = null;
                    relay = pendingRelay;
                    pendingRelay = -1;
                }

                try
                {
                    // With unsupported or unknown firmware, the values just drained are dropped
                    // and nothing is sent.
                    if(!FirmwareOk)
                    {
                        continue;
                    }

                    // Each kind of change goes out as its own report, relay first, then the
                    // acceleration table, then positions.
                    if(relay >= 0)
                    {
                        Write(new[] { relay == 1 ? X27Protocol.CmdSetRelayOn : X27Protocol.CmdSetRelayOff });
                    }

                    if(acceleration != null)
                    {
                        byte[] payload = new byte[1 + acceleration.Length];
                        payload[0] = X27Protocol.CmdSetAccelerationTable;
                        Array.Copy(acceleration, 0, payload, 1, acceleration.Length);
                        Write(payload);
                    }

                    WritePositions(pending);
                }
                catch(Exception exception) when(exception is IOException || exception is TimeoutException || exception is ObjectDisposedException)
                {
                    // running is already false when Dispose caused the failure, so only an
                    // unexpected error is logged and reported; clearing running ends the loop
                    // after this pass.
                    if(running)
                    {
                        Current.Warn("X27 " + SerialNumber + ": write failed: " + exception.Message);
                        running = false;
                        // Faulted runs on this writer thread, so a handler must not wait for this
                        // thread, and Dispose joins it.
                        var handler = Faulted;
                        if(handler != null)
                        {
                            handler(this);
                        }
                    }
                }
            }
        }

        private void WritePositions(int[] positions)
        {
            // One 16-byte payload holds a 4-byte slot per motor: command, motor index, target high
            // byte, target low byte. Slots of skipped motors stay zero, which equals CmdDoNothing.
            // For example, motor 2 at 3779 fills bytes 8 to 11 with 3, 2, 0x0E, 0xC3.
            byte[] payload = new byte[X27Protocol.SlotSize * X27Protocol.MotorCount];
            bool sent = false;
            for(int i = 0; i < X27Protocol.MotorCount; i++)
            {
                int position = positions[i];
                if(position < 0 || position == lastSentPositions[i])
                {
                    continue;
                }

                int offset = i * X27Protocol.SlotSize;
                payload[offset] = X27Protocol.CmdSetTargetPosition;
                payload[offset + 1] = (byte)i;
                payload[offset + 2] = (byte)(position >> 8);
                payload[offset + 3] = (byte)(position & 0xFF);
                sent = true;
            }

            if(!sent)
            {
                return;
            }

            Write(payload);
            // Recorded only after Write returns without throwing, so a failed write leaves
            // lastSentPositions unchanged.
            for(int i = 0; i < X27Protocol.MotorCount; i++)
            {
                if(positions[i] >= 0)
                {
                    lastSentPositions[i] = positions[i];
                }
            }
        }

        private void Write(IList<byte> payload)
        {
            // Byte 0 is report ID 0. Payload bytes beyond reportLength - 1 are dropped, and unused
            // trailing bytes stay zero.
            byte[] report = new byte[reportLength];
            report[0] = 0;
            for(int i = 0; i < payload.Count && i + 1 < report.Length; i++)
            {
                report[i + 1] = payload[i];
            }

            stream.Write(report);
        }

        /// <summary>
        /// Falls back to the device path when the serial is missing, blank or throws, so every
        /// device still has an identifier.
        /// </summary>
        private static string ReadSerial(HidDevice device)
        {
            try
            {
                string serial = device.GetSerialNumber();
                if(!string.IsNullOrWhiteSpace(serial))
                {
                    return serial.Trim();
                }
            }
            catch(Exception)
            {
            }

            return device.DevicePath;
        }

        public void Dispose()
        {
            // wasRunning is false after a fault or a failed Open, so the relay-off report is tried
            // only on a device that was still working.
            bool wasRunning = running;
            running = false;
            signal.Set();
            if(worker != null)
            {
                // Waits at most one second for the writer to leave its loop before the relay-off
                // write and stream disposal.
                worker.Join(1000);
            }

            if(wasRunning && FirmwareOk)
            {
                try
                {
                    Write(new[] { X27Protocol.CmdSetRelayOff });
                }
                catch(Exception)
                {
                }
            }

            try
            {
                if(stream != null)
                {
                    stream.Dispose();
                }
            }
            catch(Exception)
            {
            }

            signal.Dispose();
        }
    }
}
