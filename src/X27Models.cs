/*
 * Holds each gauge's settings: which telemetry value drives it, its unit, its input range and a
 * 21-point scale that maps percent of range to motor position. Normalize must run after loading or
 * creating the settings. It rebuilds Steps against the default percents, migrates the old property
 * name, stamps each step's MotorIndex and subscribes to step changes. PositionFor turns a reading
 * into a motor position by interpolating between steps. Changing the unit or range refreshes the
 * step labels, and any step position change recomputes IsMonotonic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHubX27
{
    public enum X27Data
    {
        [Description("RPM")] Rpm,
        [Description("Speed")] Speed,
        [Description("Fuel level")] Fuel,
        [Description("Fuel level %")] FuelPercent,
        [Description("Water temperature")] WaterTemperature,
        [Description("Oil temperature")] OilTemperature,
        [Description("Oil pressure")] OilPressure,
        [Description("Turbo pressure")] TurboPressure,
        [Description("Throttle")] Throttle,
        [Description("Brake")] Brake,
        [Description("Clutch")] Clutch,
        [Description("SimHub property / formula")] CustomProperty
    }

    public enum X27Unit
    {
        [Description("RPM")] Rpm,
        [Description("km/h")] Kmh,
        [Description("mph")] Mph,
        [Description("Litres")] Litres,
        [Description("Gallons")] Gallons,
        [Description("%")] Percent,
        [Description("°C")] Celsius,
        [Description("°F")] Fahrenheit,
        [Description("Bar")] Bar,
        [Description("Psi")] Psi,
        [Description("kPa")] KPa,
        [Description("(as is)")] None
    }

    public class X27MotorSettings : NotifyBase
    {
        /// <summary>
        /// With Percent = i * 5 in DefaultSteps, 21 steps cover 0, 5, ... 100 percent, and
        /// Normalize matches stored steps against exactly these percents.
        /// </summary>
        public const int StepCount = 21;

        private bool enabled;
        private X27Data data;
        private X27Unit unit;
        private ExpressionValue formula = new ExpressionValue();
        private double minValue;
        private double maxValue = 100.0;
        private bool isMonotonic = true;

        public bool Enabled
        {
            get => enabled;
            set => Set(ref enabled, value);
        }

        public X27Data Data
        {
            get => data;
            set
            {
                // This runs only when Set reports a change. AvailableUnits and IsCustomProperty
                // derive from Data, so they are announced here, and a unit the new data source
                // does not allow falls back to its first allowed unit.
                if (Set(ref data, value))
                {
                    OnPropertyChanged("AvailableUnits");
                    OnPropertyChanged("IsCustomProperty");
                    if (!X27Telemetry.UnitsFor(value).Contains(Unit))
                        Unit = X27Telemetry.UnitsFor(value)[0];
                }
            }
        }

        public X27Unit Unit
        {
            get => unit;
            set
            {
                if (Set(ref unit, value))
                    UpdateStepLabels();
            }
        }

        public ExpressionValue Formula
        {
            get => formula;
            set => Set(ref formula, value ?? new ExpressionValue());
        }

        public double MinValue
        {
            get => minValue;
            set
            {
                if (Set(ref minValue, value))
                    UpdateStepLabels();
            }
        }

        public double MaxValue
        {
            get => maxValue;
            set
            {
                if (Set(ref maxValue, value))
                    UpdateStepLabels();
            }
        }

        public List<X27ScaleStep> Steps { get; set; }

        /// <summary>
        /// Zero-based place of this gauge on its controller, assigned by Normalize; Title shows it
        /// one-based, so Index 0 reads "Gauge 1".
        /// </summary>
        [JsonIgnore]
        public int Index { get; private set; }

        [JsonIgnore]
        public string Title => "Gauge " + (Index + 1);

        [JsonIgnore]
        public X27Unit[] AvailableUnits => X27Telemetry.UnitsFor(Data);

        [JsonIgnore]
        public bool IsCustomProperty => Data == X27Data.CustomProperty;

        [JsonIgnore]
        public bool IsMonotonic
        {
            get => isMonotonic;
            private set => Set(ref isMonotonic, value);
        }

        // Older settings stored a custom property as a plain string.
        [JsonProperty("PropertyName", NullValueHandling = NullValueHandling.Ignore)]
        private string legacyPropertyName;

        /// <summary>
        /// Builds evenly spaced steps: step i gets Percent i*5 and Position MotorSteps*i/20 with
        /// integer division, except the last step, which is pinned to MaxPosition. For i = 10 that
        /// is MotorSteps*10/20, half of MotorSteps rounded down.
        /// </summary>
        public static List<X27ScaleStep> DefaultSteps()
        {
            return Enumerable.Range(0, StepCount).Select(i => new X27ScaleStep
            {
                Percent = i * 5,
                Position = i == StepCount - 1
                    ? X27Protocol.MaxPosition
                    : X27Protocol.MotorSteps * i / (StepCount - 1)
            }).ToList();
        }

        /// <summary>
        /// The motorIndex passed in becomes both Index and every step's MotorIndex, which the
        /// settings page's test buttons send back to the plugin.
        /// </summary>
        public void Normalize(int motorIndex)
        {
            Index = motorIndex;
            if (formula == null)
                formula = new ExpressionValue();

            // Migrate the old plain-string custom property to an expression.
            if (!string.IsNullOrWhiteSpace(legacyPropertyName) && formula.ExpressionIsNullOrWhiteSpace)
                formula.Expression = "[" + legacyPropertyName.Trim() + "]";
            // Cleared even when nothing was migrated, so the null field is omitted on the next
            // save and the migration does not repeat.
            legacyPropertyName = null;

            List<X27ScaleStep> defaults = DefaultSteps(), stored = Steps ?? defaults;
            // Rebuilds Steps in default order. For each default percent, the first stored step
            // with that percent is kept, otherwise the default step is used; null entries and
            // stored steps with other percents are dropped, and a null Steps yields the defaults.
            Steps = defaults.Select(d => stored.FirstOrDefault(s => s != null && s.Percent == d.Percent) ?? d).ToList();
            // Repeats the Data setter's unit check, since a loaded Unit may not suit the loaded
            // Data.
            if (!X27Telemetry.UnitsFor(Data).Contains(Unit))
                Unit = X27Telemetry.UnitsFor(Data)[0];

            foreach (X27ScaleStep step in Steps)
            {
                step.MotorIndex = motorIndex;
                // Removing before adding keeps one subscription per step when Normalize runs again
                // on the same steps.
                step.PropertyChanged -= Step_PropertyChanged;
                step.PropertyChanged += Step_PropertyChanged;
            }

            UpdateStepLabels();
            UpdateMonotonic();
        }

        /// <summary>
        /// Keeps the first and last positions and places each interior step linearly by its
        /// Percent. For example, low 100 and high 500 at Percent 25 give 100 + 400*25/100 = 200.
        /// Each assignment raises the step's change event and so re-checks IsMonotonic.
        /// </summary>
        public void DistributeEvenly()
        {
            int low = Steps[0].Position, high = Steps[Steps.Count - 1].Position;
            for (int i = 1; i < Steps.Count - 1; i++)
                Steps[i].Position = (int)Math.Round(low + (high - low) * Steps[i].Percent / 100.0);
        }

        /// <summary>
        /// A reading at or below MinValue, or an empty or inverted range, gives the first step's
        /// position; a reading at or above MaxValue gives the last.
        /// </summary>
        public int PositionFor(double value)
        {
            List<X27ScaleStep> steps = Steps;
            if (value <= MinValue || MaxValue <= MinValue)
                return steps[0].Position;
            if (value >= MaxValue)
                return steps[steps.Count - 1].Position;

            // Example: with Min 0, Max 200 and value 74, percent is 37. The first step above 37 is
            // the 40 step, so a is the 35 step and blend = (37-35)/(40-35) = 0.4. The result is
            // a.Position plus 40% of the gap to the 40 step's position, rounded.
            double percent = (value - MinValue) / (MaxValue - MinValue) * 100.0;
            for (int i = 1; i < steps.Count; i++)
            {
                if (steps[i].Percent > percent)
                {
                    X27ScaleStep a = steps[i - 1];
                    double blend = (percent - a.Percent) / (steps[i].Percent - a.Percent);
                    return (int)Math.Round(a.Position + (steps[i].Position - a.Position) * blend);
                }
            }
            // Reached only if no step's Percent lies above the computed percent, for example when
            // the last step's Percent is below 100.
            return steps[steps.Count - 1].Position;
        }

        private void Step_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Position")
                UpdateMonotonic();
        }

        /// <summary>
        /// Flat runs count as both rising and falling, so positions 0, 10, 10, 20 are monotonic
        /// while 0, 10, 5 are not.
        /// </summary>
        private void UpdateMonotonic()
        {
            bool rising = true, falling = true;
            for (int i = 1; i < Steps.Count; i++)
            {
                rising &= Steps[i].Position >= Steps[i - 1].Position;
                falling &= Steps[i].Position <= Steps[i - 1].Position;
            }
            IsMonotonic = rising || falling;
        }

        private void UpdateStepLabels()
        {
            // The Unit, MinValue and MaxValue setters call this and can run while Steps is still
            // unassigned.
            if (Steps == null)
                return;
            string unitText = X27Telemetry.UnitText(Unit);
            foreach (X27ScaleStep step in Steps)
            {
                // Each label shows the reading at the step's percent with up to two decimals. For
                // example, Min 0, Max 1.5 and Percent 5 give 0.075, shown as "0.08", followed by a
                // space and the unit text when that text is not empty.
                double value = MinValue + (MaxValue - MinValue) * step.Percent / 100.0;
                step.ValueLabel = value.ToString("0.##") + (unitText.Length > 0 ? " " + unitText : string.Empty);
            }
        }
    }

    public class X27ScaleStep : NotifyBase
    {
        private int percent;
        private int position;
        private string valueLabel;

        public int Percent
        {
            get => percent;
            set => Set(ref percent, value);
        }

        public int Position
        {
            get => position;
            // Clamps to 0..MaxPosition before storing, so an out-of-range typed or distributed
            // value is stored as the nearest bound.
            set => Set(ref position, Math.Max(0, Math.Min(X27Protocol.MaxPosition, value)));
        }

        [JsonIgnore]
        public int MotorIndex { get; set; }

        [JsonIgnore]
        public string ValueLabel
        {
            get => valueLabel;
            set => Set(ref valueLabel, value);
        }
    }
}
