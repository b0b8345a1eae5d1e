/*
 * Defines the persisted plugin settings: a list of per-controller settings whose setters raise
 * change notifications for bound views. The persisted fields (serial, name, enabled flag, needle
 * speed, motors) sit beside JsonIgnore runtime state such as connected unit count and firmware
 * version. DisplayName and StatusText are derived from these and re-announced whenever one of
 * their inputs changes. Normalize brings Motors to exactly MotorCount non-null entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace SimHubX27 {
    public class X27PluginSettings
    {
        public List<X27ControllerSettings> Controllers { get; set; } = new List<X27ControllerSettings>();
    }

    public abstract class NotifyBase : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal, so
        /// callers raise dependent notifications only on a real change.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if(EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public class X27ControllerSettings : NotifyBase
    {
        private string serialNumber;
        private string name;
        private bool enabled = true;
        private int needleSpeed = X27Protocol.DefaultNeedleSpeed;
        private int connectedUnits;
        private bool isConnected;
        private int firmwareVersion = -1;
        private bool testMode;

        public string SerialNumber { get { return serialNumber; } set { if(Set(ref serialNumber, value)) { OnPropertyChanged(nameof(DisplayName)); } } }
        public string Name { get { return name; } set { if(Set(ref name, value)) { OnPropertyChanged(nameof(DisplayName)); } } }
        public bool Enabled { get { return enabled; } set { Set(ref enabled, value); } }
        /// <summary>
        /// Clamped to 0..MaxNeedleSpeed, so 5 is stored as 2 and -1 as 0.
        /// </summary>
        public int NeedleSpeed { get { return needleSpeed; } set { Set(ref needleSpeed, Math.Max(0, Math.Min(X27Protocol.MaxNeedleSpeed, value))); } }
        public List<X27MotorSettings> Motors { get; set; }

        public void Normalize()
        {
            var list = Motors ?? new List<X27MotorSettings>();
            // Pads with new motors or truncates to MotorCount and replaces null entries. For
            // example, a stored list of six keeps its first four, and a null list becomes four new
            // motors.
            Motors = Enumerable.Range(0, X27Protocol.MotorCount).Select(i => i < list.Count && list[i] != null ? list[i] : new X27MotorSettings()).ToList();
            for(int i = 0; i < Motors.Count; i++)
            {
                Motors[i].Normalize(i);
            }
        }

        [JsonIgnore]
        public int ConnectedUnits
        {
            get { return connectedUnits; }
            // IsConnected follows ConnectedUnits and is true whenever the count is above zero.
            set { if(Set(ref connectedUnits, value)) { IsConnected = value > 0; OnPropertyChanged(nameof(StatusText)); } }
        }

        [JsonIgnore]
        public bool IsConnected
        {
            get { return isConnected; }
            private set { if(Set(ref isConnected, value)) { OnPropertyChanged(nameof(StatusText)); } }
        }

        [JsonIgnore]
        public int FirmwareVersion { get { return firmwareVersion; } set { if(Set(ref firmwareVersion, value)) { OnPropertyChanged(nameof(StatusText)); } } }
        [JsonIgnore]
        public bool TestMode { get { return testMode; } set { Set(ref testMode, value); } }
        [JsonIgnore]
        public string DisplayName { get { return string.IsNullOrWhiteSpace(Name) ? "X27 Controller " + SerialNumber : Name; } }

        [JsonIgnore]
        public string StatusText
        {
            get
            {
                // Checked in order: disconnected first, then a firmware mismatch, where -1 means
                // no reply, then a warning when several connected controllers share this serial.
                if(!IsConnected) return "Disconnected";
                if(FirmwareVersion != X27Protocol.RequiredFirmwareVersion)
                    return FirmwareVersion >= 0
                        ? "Connected - unsupported firmware v" + FirmwareVersion + " (v" + X27Protocol.RequiredFirmwareVersion + " required)"
                        : "Connected - firmware not responding";
                return ConnectedUnits <= 1
                    ? "Connected - firmware v" + FirmwareVersion
                    : "Connected - firmware v" + FirmwareVersion + " - WARNING: " + ConnectedUnits + " controllers share this serial number";
            }
        }
    }
}
