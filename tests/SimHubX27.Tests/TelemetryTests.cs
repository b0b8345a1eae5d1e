/*
 * Checks X27Telemetry.Read, which picks a gauge's value from the game status or from its formula
 * and converts it to the gauge's unit, and PositionFor, which turns a value into a needle position
 * along the motor's steps. Each motor is built by Motor with Normalize(0), which gives it the
 * default steps that PositionFor interpolates between. Formulas are evaluated against the static
 * PluginManager.Properties, so values set there by one test stay visible to the others.
 */
using GameReaderCommon;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;
using Xunit;

namespace SimHubX27.Tests
{
    public class TelemetryTests
    {
        private static X27MotorSettings Motor(X27Data data, X27Unit unit, double min = 0, double max = 100)
        {
            X27MotorSettings motor = new X27MotorSettings { Data = data, Unit = unit, MinValue = min, MaxValue = max };
            motor.Normalize(0);
            return motor;
        }

        private static double? Read(X27MotorSettings motor, StatusDataBase status)
        {
            return X27Telemetry.Read(status, motor, new NCalcEngineBase());
        }

        [Fact]
        public void GameValueMovesTheNeedleAlongTheScale()
        {
            X27MotorSettings motor = Motor(X27Data.Rpm, X27Unit.Rpm, 0, 8000);
            double? rpm = Read(motor, new StatusDataBase { Rpms = 3000 });

            // 37.5 % lies half-way between the 35 % step (1323) and the 40 % step (1512).
            Assert.Equal(3000, rpm);
            // Half-way between 1323 and 1512 is 1417.5, which the test expects as 1418.
            Assert.Equal(1418, motor.PositionFor(rpm.Value));
            Assert.Equal(0, motor.PositionFor(-5));
            Assert.Equal(X27Protocol.MaxPosition, motor.PositionFor(8000));
            // Values below MinValue give 0 and values at or above MaxValue give MaxPosition.
            Assert.Equal(X27Protocol.MaxPosition, motor.PositionFor(9000));
            motor.MaxValue = 0;
            // With MaxValue equal to MinValue the test expects position 0 rather than the result
            // of a division by an empty range.
            Assert.Equal(0, motor.PositionFor(3000));
        }

        [Fact]
        public void ReadConvertsToTheGaugeUnit()
        {
            void Check(double expected, X27Data data, X27Unit unit, StatusDataBase status)
            {
                // The reading is compared to three decimal places.
                Assert.Equal(expected, Read(Motor(data, unit), status).Value, 3);
            }

            Check(212, X27Data.WaterTemperature, X27Unit.Fahrenheit, new StatusDataBase { WaterTemperature = 100, TemperatureUnit = "C" });
            Check(100, X27Data.OilTemperature, X27Unit.Celsius, new StatusDataBase { OilTemperature = 212, TemperatureUnit = "°F" });
            // Source units are matched in several spellings ("C", "°F", "Gallons", "gal", "kPa",
            // "Bar", "PSI"), and a reading already in the gauge's unit is left as it is.
            Check(90, X27Data.OilTemperature, X27Unit.Celsius, new StatusDataBase { OilTemperature = 90, TemperatureUnit = "C" });
            Check(37.854, X27Data.Fuel, X27Unit.Litres, new StatusDataBase { Fuel = 10, FuelUnit = "Gallons" });
            Check(10, X27Data.Fuel, X27Unit.Gallons, new StatusDataBase { Fuel = 37.854118, FuelUnit = "Litres" });
            Check(10, X27Data.Fuel, X27Unit.Gallons, new StatusDataBase { Fuel = 10, FuelUnit = "gal" });
            Check(2, X27Data.OilPressure, X27Unit.Bar, new StatusDataBase { OilPressure = 200, OilPressureUnit = "kPa" });
            Check(29.008, X27Data.OilPressure, X27Unit.Psi, new StatusDataBase { OilPressure = 2, OilPressureUnit = "Bar" });
            Check(200, X27Data.OilPressure, X27Unit.KPa, new StatusDataBase { OilPressure = 29.0075476, OilPressureUnit = "PSI" });
            // Turbo pressure is read from TurboBar with no unit field, so 1.5 bar gives 150 kPa.
            Check(150, X27Data.TurboPressure, X27Unit.KPa, new StatusDataBase { TurboBar = 1.5 });
            Check(0, X27Data.Rpm, X27Unit.Rpm, new StatusDataBase { Rpms = -40 });
            Check(0, X27Data.Speed, X27Unit.Kmh, new StatusDataBase { SpeedKmh = -1 });
            // Negative RPM and speed read as 0; an Mph gauge takes SpeedMph as it stands (62), not
            // 100 km/h converted.
            Check(62, X27Data.Speed, X27Unit.Mph, new StatusDataBase { SpeedKmh = 100, SpeedMph = 62 });
        }

        [Fact]
        public void FormulaGaugeReadsTheHostProperties()
        {
            PluginManager.Properties["Test.Boost"] = 1.25;
            PluginManager.Properties["Test.PitLimiter"] = true;
            PluginManager.Properties["Test.Text"] = "2.5";
            X27MotorSettings motor = Motor(X27Data.CustomProperty, X27Unit.None);
            StatusDataBase status = new StatusDataBase();

            motor.Formula = new ExpressionValue { Expression = "[Test.Boost] * 2" };
            Assert.Equal(2.5, Read(motor, status));
            motor.Formula = new ExpressionValue { Expression = "[Test.PitLimiter]" };
            // A true property reads as 1, and numeric text such as "2.5" is read as its number.
            Assert.Equal(1, Read(motor, status));
            motor.Formula = new ExpressionValue { Expression = "[Test.Text]" };
            Assert.Equal(2.5, Read(motor, status));
        }

        [Fact]
        public void FormulaGivesNoReadingWhenBlankUnknownOrFailing()
        {
            X27MotorSettings motor = Motor(X27Data.CustomProperty, X27Unit.None);
            StatusDataBase status = new StatusDataBase();

            motor.Formula = new ExpressionValue { Expression = "  " };
            Assert.Null(Read(motor, status));
            motor.Formula = new ExpressionValue { Expression = "[Test.Missing] + 1" };
            Assert.Null(Read(motor, status));
            motor.Formula = new ExpressionValue { Expression = "1 +" };
            Assert.Null(Read(motor, status));
            PluginManager.Properties["Test.Word"] = "fast";
            motor.Formula = new ExpressionValue { Expression = "[Test.Word]" };
            // A blank formula, an unknown property (the stub engine throws for it), a syntax error
            // and non-numeric text all give null rather than letting an exception reach the
            // caller.
            Assert.Null(Read(motor, status));
        }
    }
}
