/*
 * Turns game telemetry into one numeric value per gauge according to its data source and chosen
 * unit, and lists the units each data source offers. Read picks the matching field and converts
 * fuel volume, temperature and pressure from the game's reported unit to the gauge's unit. For
 * custom properties it evaluates the gauge's formula instead. Unit labels come from enum
 * Description attributes, and a null result means no value is available.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using GameReaderCommon;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubX27
{
    internal static class X27Telemetry
    {
        private const double LitresPerGallon = 3.785411784;
        private const double PsiPerBar = 14.5037738;
        private static readonly X27Unit[] RpmUnits = { X27Unit.Rpm };
        private static readonly X27Unit[] SpeedUnits = { X27Unit.Kmh, X27Unit.Mph };
        private static readonly X27Unit[] VolumeUnits = { X27Unit.Litres, X27Unit.Gallons };
        private static readonly X27Unit[] PercentUnits = { X27Unit.Percent };
        private static readonly X27Unit[] TemperatureUnits = { X27Unit.Celsius, X27Unit.Fahrenheit };
        private static readonly X27Unit[] PressureUnits = { X27Unit.Bar, X27Unit.Psi, X27Unit.KPa };
        /// <summary>
        /// These arrays are shared by every caller of UnitsFor and must not be modified.
        /// </summary>
        private static readonly X27Unit[] RawUnits = { X27Unit.None };

        public static X27Unit[] UnitsFor(X27Data data)
        {
            switch(data)
            {
                case X27Data.Rpm:
                    return RpmUnits;
                case X27Data.Speed:
                    return SpeedUnits;
                case X27Data.Fuel:
                    return VolumeUnits;
                case X27Data.FuelPercent:
                case X27Data.Throttle:
                case X27Data.Brake:
                case X27Data.Clutch:
                    return PercentUnits;
                case X27Data.WaterTemperature:
                case X27Data.OilTemperature:
                    return TemperatureUnits;
                case X27Data.OilPressure:
                case X27Data.TurboPressure:
                    return PressureUnits;
                default:
                    return RawUnits;
            }
        }

        public static string UnitText(X27Unit unit)
        {
            return unit == X27Unit.None ? string.Empty : Describe(unit);
        }

        /// <summary>
        /// Uses the DescriptionAttribute on the enum member when present and the member name
        /// otherwise; a combined or undefined value matches no field and falls back to ToString.
        /// </summary>
        public static string Describe(Enum value)
        {
            var member = value.GetType().GetField(value.ToString());
            var description = member == null ? null : Attribute.GetCustomAttribute(member, typeof(DescriptionAttribute)) as DescriptionAttribute;
            return (description == null ? null : description.Description) ?? value.ToString();
        }

        public static double? Read(StatusDataBase d, X27MotorSettings motor, NCalcEngineBase formulaEngine)
        {
            switch(motor.Data)
            {
                case X27Data.Rpm:
                    // Rpm and speed are floored at zero. Speed uses the mph field only for Mph and
                    // the km/h field for any other unit.
                    return Math.Max(0, d.Rpms);
                case X27Data.Speed:
                    return Math.Max(0, motor.Unit == X27Unit.Mph ? d.SpeedMph : d.SpeedKmh);
                case X27Data.Fuel:
                    return ConvertVolume(d.Fuel, d.FuelUnit, motor.Unit);
                case X27Data.FuelPercent:
                    return d.FuelPercent;
                case X27Data.WaterTemperature:
                    return ConvertTemperature(d.WaterTemperature, d.TemperatureUnit, motor.Unit);
                case X27Data.OilTemperature:
                    return ConvertTemperature(d.OilTemperature, d.TemperatureUnit, motor.Unit);
                case X27Data.OilPressure:
                    // Oil pressure is first normalised to bar from its reported unit, while turbo
                    // pressure is passed straight in from the bar field.
                    return ConvertPressure(ToBar(d.OilPressure, d.OilPressureUnit), motor.Unit);
                case X27Data.TurboPressure:
                    return ConvertPressure(d.TurboBar, motor.Unit);
                case X27Data.Throttle:
                    return d.Throttle;
                case X27Data.Brake:
                    return d.Brake;
                case X27Data.Clutch:
                    return d.Clutch;
                case X27Data.CustomProperty:
                    return ReadFormula(formulaEngine, motor);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null when there is no engine or formula, the formula is blank, or the result is
        /// null or an unparsable string, and also when evaluation or conversion throws. Booleans
        /// map to 1 or 0 and durations to total seconds. Strings are parsed with the invariant
        /// culture, so "2.5" parses and "2,5" does not.
        /// </summary>
        private static double? ReadFormula(NCalcEngineBase engine, X27MotorSettings motor)
        {
            ExpressionValue expression = motor.Formula;
            if(engine == null || expression == null || expression.ExpressionIsNullOrWhiteSpace)
            {
                return null;
            }

            try
            {
                object value = engine.ParseValue(expression, () => "X27 gauge " + (motor.Index + 1));
                if(value == null)
                {
                    return null;
                }

                if(value is bool)
                {
                    return (bool)value ? 1 : 0;
                }

                if(value is TimeSpan)
                {
                    return ((TimeSpan)value).TotalSeconds;
                }

                if(value is string)
                {
                    double parsed;
                    return double.TryParse((string)value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out parsed) ? (double?)parsed : null;
                }

                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch(Exception)
            {
                return null;
            }
        }

        private static double ConvertTemperature(double value, string sourceUnit, X27Unit target)
        {
            // The source counts as Fahrenheit when its unit string contains an upper-case F; empty
            // or other strings are taken as Celsius. For example, 100 Celsius to Fahrenheit gives
            // 212.
            bool sourceIsFahrenheit = !string.IsNullOrEmpty(sourceUnit) && sourceUnit.IndexOf('F') >= 0;
            if(target == X27Unit.Fahrenheit && !sourceIsFahrenheit)
            {
                return value * 9.0 / 5.0 + 32.0;
            }

            if(target == X27Unit.Celsius && sourceIsFahrenheit)
            {
                return (value - 32.0) * 5.0 / 9.0;
            }

            return value;
        }

        private static double ConvertVolume(double value, string sourceUnit, X27Unit target)
        {
            // The source counts as gallons when its unit contains "gal" in any case and as litres
            // otherwise; 10 litres to gallons gives about 2.64.
            bool sourceIsGallons = !string.IsNullOrEmpty(sourceUnit) && sourceUnit.IndexOf("gal", StringComparison.OrdinalIgnoreCase) >= 0;
            if(target == X27Unit.Gallons && !sourceIsGallons)
            {
                return value / LitresPerGallon;
            }

            if(target == X27Unit.Litres && sourceIsGallons)
            {
                return value * LitresPerGallon;
            }

            return value;
        }

        /// <summary>
        /// Empty or unrecognised units are taken as already in bar. For example, 29 psi gives about
        /// 2.0 bar and 200 kPa gives 2 bar.
        /// </summary>
        private static double ToBar(double value, string sourceUnit)
        {
            if(string.IsNullOrEmpty(sourceUnit))
            {
                return value;
            }

            if(sourceUnit.IndexOf("psi", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return value / PsiPerBar;
            }

            if(sourceUnit.IndexOf("kpa", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return value / 100.0;
            }

            return value;
        }

        /// <summary>
        /// Bar, and any unit not listed, returns the bar value unchanged.
        /// </summary>
        private static double ConvertPressure(double bar, X27Unit target)
        {
            switch(target)
            {
                case X27Unit.Psi:
                    return bar * PsiPerBar;
                case X27Unit.KPa:
                    return bar * 100.0;
                default:
                    return bar;
            }
        }
    }
}
