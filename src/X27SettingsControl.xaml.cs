/*
 * Code-behind for the plugin's settings page, which uses the plugin as its data context. The
 * device list selects one controller, whose settings become DevicePanel's data context. The page
 * tracks that selection so it can clear the controller's test mode when another is picked or the
 * page unloads, and so Forget is enabled only while the controller is disconnected. Test buttons
 * and slider moves send a step's position through the plugin, which puts the controller into test
 * mode, and leaving the page saves settings.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubX27
{
    public partial class X27SettingsControl : UserControl
    {
        public static readonly double MaxPosition = X27Protocol.MaxPosition;
        public static readonly double MaxNeedleSpeed = X27Protocol.MaxNeedleSpeed;
        public static readonly Array DataItems = Enum.GetValues(typeof(X27Data));

        public static readonly NCalcEngineBase PreviewEngine = new NCalcEngineBase();

        private readonly X27Plugin plugin;
        private X27ControllerSettings selected;

        public X27SettingsControl()
        {
            InitializeComponent();
        }

        public X27SettingsControl(X27Plugin plugin) : this()
        {
            this.plugin = plugin;
            DataContext = plugin;
            plugin.Controllers.CollectionChanged += OnControllersChanged;
            // On unload the selected controller leaves test mode, so DataUpdate drives it again,
            // and all settings are saved.
            Unloaded += delegate
            {
                if (selected != null)
                    selected.TestMode = false;
                plugin.SaveSettings();
            };

            UpdateEmptyState();
            if (plugin.Controllers.Count > 0)
                DeviceList.SelectedIndex = 0;
        }

        private void OnControllersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateEmptyState();
            // After Forget removes the selected controller, or when the first board appears, the
            // selection moves to the first entry.
            if (DeviceList.SelectedItem == null && plugin.Controllers.Count > 0)
                DeviceList.SelectedIndex = 0;
        }

        private void UpdateEmptyState()
        {
            NoDevicesText.Visibility = plugin.Controllers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DeviceList.Visibility = plugin.Controllers.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The previous controller leaves test mode and stops notifying this page before the
            // selection switches.
            if (selected != null)
            {
                selected.TestMode = false;
                selected.PropertyChanged -= Selected_PropertyChanged;
            }
            selected = DeviceList.SelectedItem as X27ControllerSettings;
            DevicePanel.DataContext = selected;
            DevicePanel.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;
            if (selected != null)
                selected.PropertyChanged += Selected_PropertyChanged;
            UpdateForgetButton();
        }

        private void Selected_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnected")
                Dispatcher.BeginInvoke((Action)UpdateForgetButton);
        }

        private void UpdateForgetButton()
        {
            ForgetButton.IsEnabled = selected != null && !selected.IsConnected;
        }

        private void Forget_Click(object sender, RoutedEventArgs e)
        {
            plugin.Forget(selected);
        }

        // Each scale step has its own Test button next to its slider.
        private void Test_Click(object sender, RoutedEventArgs e)
        {
            // Commits a position still being typed in a focused text box, so the step's current
            // Position is the one tested.
            TextBox focused = Keyboard.FocusedElement as TextBox;
            focused?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            X27ScaleStep step = (sender as FrameworkElement)?.DataContext as X27ScaleStep;
            if (step != null)
                plugin.TestPosition(selected, step.MotorIndex, step.Position);
        }

        // Drag a scale step's slider to live-preview that gauge's motor position.
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;
            // Only user drags or keyboard moves trigger a test, not value changes that come from
            // bindings, such as those made by DistributeEvenly.
            if (slider.IsMouseCaptureWithin || slider.IsKeyboardFocusWithin)
            {
                X27ScaleStep step = slider.DataContext as X27ScaleStep;
                if (step != null)
                    plugin.TestPosition(selected, step.MotorIndex, step.Position);
            }
        }

        private void PositionBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the typed position without leaving the box.
            if (e.Key == Key.Return)
                ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        private void Distribute_Click(object sender, RoutedEventArgs e)
        {
            X27MotorSettings motor = (sender as FrameworkElement)?.DataContext as X27MotorSettings;
            // The button's data context is the gauge whose interior steps are redistributed.
            motor?.DistributeEvenly();
        }
    }
}
