/*
 * Connects SimHub to X27 controller boards. Init loads saved controller settings and starts a
 * device manager, and DataUpdate turns each frame's telemetry into needle positions for every
 * gauge. The settings page drives test moves and can forget controllers. Controllers is edited on
 * the UI thread while DataUpdate reads controllersSnapshot, an array rebuilt after every add or
 * remove. Device connect and disconnect events are moved to the UI thread, where unknown serial
 * numbers get new saved settings, and needlesParked lets a stopped game park the needles once
 * until a change forces another pass.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubX27
{
    [PluginName("X27 Controller")]
    [PluginAuthor("Calridor.com")]
    [PluginDescription("Drives X27 Controller boards (up to 4 stepper motor gauges each)")]
    public class X27Plugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        private const string SettingsKey = "X27Settings";

        private X27DeviceManager deviceManager;
        private X27PluginSettings settings;
        private NCalcEngineBase formulaEngine;
        /// <summary>
        /// Set by DataUpdate once the park pass is under way; cleared by connection and controller
        /// changes on the UI thread to force one more pass.
        /// </summary>
        private volatile bool needlesParked;
        /// <summary>
        /// Copy of Controllers that DataUpdate iterates; it is replaced as a whole rather than
        /// edited, so the data thread does not see a half-changed collection.
        /// </summary>
        private volatile X27ControllerSettings[] controllersSnapshot = new X27ControllerSettings[0];

        public ObservableCollection<X27ControllerSettings> Controllers { get; } = new ObservableCollection<X27ControllerSettings>();

        public PluginManager PluginManager { get; set; }

        public ImageSource PictureIcon => CreateIcon();

        public string LeftMenuTitle => "X27 Controller";

        public void Init(PluginManager pluginManager)
        {
            SimHub.Logging.Current.Info("X27 plugin starting");
            // Only controllers with a serial number are registered. They are added before the
            // device manager starts, so FindSettings can match boards that connect straight away.
            settings = this.ReadCommonSettings(SettingsKey, () => new X27PluginSettings());
            foreach (X27ControllerSettings controller in settings.Controllers.Where(c => !string.IsNullOrEmpty(c.SerialNumber)))
            {
                AddController(controller);
            }

            formulaEngine = new NCalcEngineBase();
            deviceManager = new X27DeviceManager();
            deviceManager.DeviceConnected += OnDeviceConnected;
            deviceManager.DeviceDisconnected += OnDeviceDisconnected;
            deviceManager.Start();
        }

        public void End(PluginManager pluginManager)
        {
            // Saves before disposing. Clearing deviceManager makes DataUpdate, TestPosition and
            // OnControllerChanged return early afterwards.
            SaveSettings();
            deviceManager?.Dispose();
            deviceManager = null;
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new X27SettingsControl(this);
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Local copy, so a concurrent End clearing the field cannot affect this pass between
            // the check and its use.
            X27DeviceManager manager = deviceManager;
            if (manager == null)
                return;

            // When the game stops, one more pass sends every enabled gauge back to its first step;
            // needlesParked then skips later passes until something resets it. It is set before the
            // pass, so a reset from the UI thread during the pass forces the next one.
            bool running = data.GameRunning && data.NewData != null;
            if (!running && needlesParked)
                return;
            needlesParked = !running;

            foreach (X27Device device in manager.Devices)
            {
                X27ControllerSettings controller = FindSettings(device.SerialNumber);
                // Unknown serial numbers and controllers in test mode are skipped, so telemetry
                // does not overwrite test moves.
                if (controller == null || controller.TestMode)
                    continue;

                bool active = running && controller.Enabled;
                // Gauges that are not enabled keep -1 in their slot.
                int[] positions = { -1, -1, -1, -1 };
                for (int i = 0; i < X27Protocol.MotorCount; i++)
                {
                    X27MotorSettings motor = controller.Motors[i];
                    if (!motor.Enabled)
                        continue;
                    double? value = active ? X27Telemetry.Read(data.NewData, motor, formulaEngine) : null;
                    // With no reading (game stopped, controller disabled or no value read) the
                    // gauge goes to its first step's position.
                    positions[i] = value.HasValue ? motor.PositionFor(value.Value) : motor.Steps[0].Position;
                }
                device.QueuePositions(positions);
            }
        }

        public void SaveSettings()
        {
            if (settings == null)
                return;
            // Copies the live collection back into the settings object before writing it.
            settings.Controllers = Controllers.ToList();
            this.SaveCommonSettings(SettingsKey, settings);
        }

        public void Forget(X27ControllerSettings controller)
        {
            // A connected controller cannot be forgotten; the settings page also disables its
            // Forget button.
            if (controller == null || controller.IsConnected)
                return;
            controller.PropertyChanged -= OnControllerChanged;
            Controllers.Remove(controller);
            controllersSnapshot = Controllers.ToArray();
            SaveSettings();
        }

        // Moves a single gauge (motor) to a position for the settings-page test buttons.
        public void TestPosition(X27ControllerSettings controller, int motorIndex, int position)
        {
            X27DeviceManager manager = deviceManager;
            if (controller == null || manager == null || motorIndex < 0 || motorIndex >= X27Protocol.MotorCount)
                return;
            // Test mode makes DataUpdate skip this controller until it is cleared, and
            // OnControllerChanged clears needlesParked when TestMode changes.
            controller.TestMode = true;
            int[] positions = { -1, -1, -1, -1 };
            positions[motorIndex] = position;
            // Every connected unit sharing the serial number gets the same move.
            foreach (X27Device device in manager.FindAll(controller.SerialNumber))
                device.QueuePositions(positions);
        }

        /// <summary>
        /// Matches case-insensitively and returns the first match. It reads the snapshot, so it can
        /// run on the data thread.
        /// </summary>
        private X27ControllerSettings FindSettings(string serialNumber)
        {
            foreach (X27ControllerSettings controller in controllersSnapshot)
            {
                if (string.Equals(controller.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase))
                    return controller;
            }
            return null;
        }

        private void AddController(X27ControllerSettings controller)
        {
            controller.Normalize();
            controller.PropertyChanged += OnControllerChanged;
            Controllers.Add(controller);
            // The snapshot is refreshed after each change to Controllers.
            controllersSnapshot = Controllers.ToArray();
        }

        private void OnDeviceConnected(X27Device device)
        {
            // Runs on the UI thread because it edits Controllers and settings objects that the
            // settings page binds to.
            RunOnUi(delegate
            {
                X27ControllerSettings controller = FindSettings(device.SerialNumber);
                if (controller == null)
                {
                    // A board with an unseen serial number gets default settings, which are saved
                    // right away.
                    controller = new X27ControllerSettings { SerialNumber = device.SerialNumber };
                    AddController(controller);
                    SaveSettings();
                }
                controller.FirmwareVersion = device.FirmwareVersion;
                UpdateConnectedUnits(controller);

                if (controller.ConnectedUnits > 1)
                {
                    SimHub.Logging.Current.Warn("X27: " + controller.ConnectedUnits + " connected controllers share serial number "
                        + device.SerialNumber + "; they will use the same settings.");
                }

                // Sends the saved needle speed and relay state to the new unit, then clears
                // needlesParked so the next DataUpdate positions its needles even with the game
                // stopped.
                device.QueueNeedleSpeed(controller.NeedleSpeed);
                device.QueueRelay(true);
                needlesParked = false;
            });
        }

        private void OnDeviceDisconnected(X27Device device)
        {
            RunOnUi(delegate
            {
                X27ControllerSettings controller = FindSettings(device.SerialNumber);
                if (controller != null)
                {
                    UpdateConnectedUnits(controller);
                    // Leaves test mode once no unit with this serial number remains, so telemetry
                    // drives the controller again after it reconnects.
                    if (!controller.IsConnected)
                        controller.TestMode = false;
                }
            });
        }

        private void UpdateConnectedUnits(X27ControllerSettings controller)
        {
            // Counts every connected unit with this serial number; the count is 0 once the device
            // manager is gone.
            controller.ConnectedUnits = deviceManager?.FindAll(controller.SerialNumber).Length ?? 0;
        }

        private void OnControllerChanged(object sender, PropertyChangedEventArgs e)
        {
            X27ControllerSettings controller = (X27ControllerSettings)sender;
            X27DeviceManager manager = deviceManager;
            if (manager == null)
                return;
            switch (e.PropertyName)
            {
                case "NeedleSpeed":
                    // A needle speed change is pushed at once to all units with this serial
                    // number.
                    foreach (X27Device device in manager.FindAll(controller.SerialNumber))
                        device.QueueNeedleSpeed(controller.NeedleSpeed);
                    break;

                case "TestMode":
                case "Enabled":
                    // Re-arms the park pass; for example, leaving test mode with the game stopped
                    // sends the gauges back to their first step.
                    needlesParked = false;
                    break;
            }
        }

        private static void RunOnUi(Action action)
        {
            // Runs the action inline when there is no WPF application or the caller is already on
            // its thread. Otherwise it queues the action without waiting for it.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        private static ImageSource CreateIcon()
        {
            // Draws a 24 by 24 icon: a transparent square fixes the bounds, then four circles each
            // get a short needle line toward the upper right. Freezing makes the image read-only
            // and usable from other threads.
            Pen pen = new Pen(Brushes.White, 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            DrawingGroup group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, 24, 24))));

            Point[] centers = { new Point(6.5, 6.5), new Point(17.5, 6.5), new Point(6.5, 17.5), new Point(17.5, 17.5) };
            foreach (Point center in centers)
            {
                group.Children.Add(new GeometryDrawing(null, pen, new EllipseGeometry(center, 4.5, 4.5)));
                group.Children.Add(new GeometryDrawing(null, pen,
                    new LineGeometry(center, new Point(center.X + 2.5, center.Y - 2.5))));
            }

            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }
    }
}
