/*
 * Keeps one open X27Device per matching HID device path and reports connects and disconnects
 * through events. Start subscribes to HID list changes and schedules an immediate scan. Each later
 * change restarts a one-shot 300 ms timer, and each timer run compares the enumerated paths with
 * the dictionary, disposing devices that are gone and opening new ones. A device that faults is
 * removed at once, and a scan follows a second later so it can be reopened if still present.
 * Dispose stops scanning and disposes every device held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp;
using SimHub.Logging;

namespace SimHubX27
{
    // Device list notifications are coalesced into one delayed scan; no scan runs
    // synchronously in an event handler.
    internal sealed class X27DeviceManager : IDisposable
    {
        private readonly object sync = new object();
        private readonly object rescanLock = new object();
        /// <summary>
        /// Keyed by device path, ignoring case, so two units that share a serial number are still
        /// separate entries.
        /// </summary>
        private readonly Dictionary<string, X27Device> devices
            = new Dictionary<string, X27Device>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-shot timer: each Change restarts the countdown, so a burst of list changes under 300
        /// ms apart yields a single scan after the last one.
        /// </summary>
        private readonly Timer rescanTimer;
        private volatile bool disposed;
        public event Action<X27Device> DeviceConnected;
        public event Action<X27Device> DeviceDisconnected;

        public X27DeviceManager() { rescanTimer = new Timer(_ => Rescan(), null, Timeout.Infinite, Timeout.Infinite); }

        public void Start()
        {
            DeviceList.Local.Changed += OnDeviceListChanged;
            ScheduleRescan(0);
        }

        public X27Device[] Devices
        {
            get
            {
                lock(sync)
                {
                    return devices.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns every open device with that serial, ignoring case: several when units share a
        /// serial, and an empty array when none match.
        /// </summary>
        public X27Device[] FindAll(string serialNumber)
        {
            lock(sync)
            {
                return devices.Values.Where(d => string.Equals(d.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
        }

        private void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            ScheduleRescan(300);
        }

        private void ScheduleRescan(int delayMs)
        {
            if(!disposed)
            {
                try
                {
                    rescanTimer.Change(delayMs, Timeout.Infinite);
                }
                catch(ObjectDisposedException)
                {
                }
            }
        }

        private void Rescan()
        {
            // Timer callbacks run on the thread pool and may overlap, so scans are serialized to
            // keep the same path from being opened twice.
            lock(rescanLock)
            {
                RescanCore();
            }
        }

        private void RescanCore()
        {
            if(disposed)
            {
                return;
            }

            HidDevice[] matches;
            try
            {
                matches = DeviceList.Local.GetHidDevices(X27Protocol.VendorId, X27Protocol.ProductId).ToArray();
            }
            catch(Exception exception)
            {
                Current.Error("X27: device enumeration failed", exception);
                return;
            }

            // A stored device counts as removed when its path is no longer enumerated; added paths
            // are those not in the dictionary once removals are done.
            var present = new HashSet<string>(matches.Select(d => d.DevicePath), StringComparer.OrdinalIgnoreCase);
            X27Device[] removed;
            HidDevice[] added;
            lock(sync)
            {
                removed = devices.Values.Where(d => !present.Contains(d.DevicePath)).ToArray();
                foreach(var device in removed)
                {
                    devices.Remove(device.DevicePath);
                }

                added = matches.Where(d => !devices.ContainsKey(d.DevicePath)).ToArray();
            }

            // Events, dispose and open all happen outside the manager lock.
            foreach(var device in removed)
            {
                device.Dispose();
                Current.Info("X27 disconnected: " + device.SerialNumber);
                var handler = DeviceDisconnected;
                if(handler != null)
                {
                    handler(device);
                }
            }

            foreach(var hidDevice in added)
            {
                var device = new X27Device(hidDevice);
                // Open blocks on the firmware query, which is why it runs outside the lock. A
                // device that fails to open is left out of the dictionary, so a later scan tries
                // it again.
                if(!device.Open())
                {
                    Current.Warn("X27: unable to open " + hidDevice.DevicePath);
                    device.Dispose();
                    continue;
                }

                device.Faulted += OnDeviceFaulted;
                lock(sync)
                {
                    // Dispose may have run while this device was opening. In that case the device
                    // is closed instead of stored, and the rest of the scan is abandoned.
                    if(disposed)
                    {
                        device.Dispose();
                        return;
                    }

                    devices[device.DevicePath] = device;
                }

                Current.Info("X27 connected: " + device.SerialNumber + ", firmware " + device.FirmwareVersion);
                var connected = DeviceConnected;
                if(connected != null)
                {
                    connected(device);
                }
            }
        }

        private void OnDeviceFaulted(X27Device device)
        {
            bool removed;
            lock(sync)
            {
                removed = devices.Remove(device.DevicePath);
            }

            if(removed)
            {
                // This runs on the device's writer thread, which Dispose waits for, so the
                // device is disposed on a thread pool thread instead.
                ThreadPool.QueueUserWorkItem(_ => device.Dispose());
                var handler = DeviceDisconnected;
                if(handler != null)
                {
                    handler(device);
                }
            }

            // The faulted device is no longer in the dictionary, so if its path still enumerates,
            // this scan opens it afresh.
            ScheduleRescan(1000);
        }

        public void Dispose()
        {
            // Set first so a scan that is already queued returns early and ScheduleRescan leaves
            // the timer alone.
            disposed = true;
            DeviceList.Local.Changed -= OnDeviceListChanged;
            rescanTimer.Dispose();
            X27Device[] all;
            lock(sync)
            {
                all = devices.Values.ToArray();
                devices.Clear();
            }

            // Disposed outside the lock because each device may block for up to a second while
            // joining its writer.
            foreach(var device in all)
            {
                device.Dispose();
            }
        }
    }
}
