/*
 * Checks the saved form of controller and gauge settings and how Normalize repairs what it loads.
 * JSON round trips must keep what the user set and leave out every runtime or derived member; an
 * old plain property name has to become a bracketed formula; and steps missing, duplicated or off
 * the 5 % grid have to end up as four motors of 21 steps. The property setters are checked to
 * clamp positions and needle speed, and StatusText to report each connection state.
 */
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace SimHubX27.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsKeepWhatTheUserSetAndNoRuntimeState()
        {
            X27ControllerSettings controller = new X27ControllerSettings { SerialNumber = "A1", Name = "Dash", NeedleSpeed = 1, Enabled = false };
            // Normalize fills in the motors and their steps, so Motors[2] and Steps[20] exist only
            // after this call.
            controller.Normalize();
            X27MotorSettings motor = controller.Motors[2];
            motor.Enabled = true;
            motor.Data = X27Data.Speed;
            motor.Unit = X27Unit.Mph;
            motor.MaxValue = 180;
            motor.Formula.Expression = "[x]";
            motor.Steps[20].Position = 3000;
            // Runtime values are set here so that the check below would catch them if they were
            // serialized.
            controller.ConnectedUnits = 2;
            controller.FirmwareVersion = 1;
            controller.TestMode = true;

            string json = JsonConvert.SerializeObject(new X27PluginSettings { Controllers = { controller } });
            // Each name is looked for as a quoted JSON key, so it only fails when that member is
            // written out.
            foreach (string runtime in new[] { "ConnectedUnits", "IsConnected", "FirmwareVersion", "TestMode", "DisplayName",
                "StatusText", "Index", "Title", "AvailableUnits", "IsCustomProperty", "IsMonotonic", "MotorIndex", "ValueLabel",
                "ExpressionIsNullOrWhiteSpace", "PropertyName" })
                Assert.DoesNotContain("\"" + runtime + "\"", json);

            X27ControllerSettings loaded = JsonConvert.DeserializeObject<X27PluginSettings>(json).Controllers.Single();
            // Title is not in the JSON, yet it reads "Gauge 3" after Normalize, being derived from
            // motor index 2.
            loaded.Normalize();
            Assert.Equal(("A1", "Dash", 1, false), (loaded.SerialNumber, loaded.Name, loaded.NeedleSpeed, loaded.Enabled));
            X27MotorSettings back = loaded.Motors[2];
            Assert.True(back.Enabled);
            Assert.Equal((X27Data.Speed, X27Unit.Mph, 180.0, "[x]"), (back.Data, back.Unit, back.MaxValue, back.Formula.Expression));
            Assert.Equal(3000, back.Steps[20].Position);
            Assert.Equal("Gauge 3", back.Title);
        }

        [Fact]
        public void OldPlainPropertyNameBecomesAFormulaAndIsNotWrittenBack()
        {
            X27MotorSettings motor = JsonConvert.DeserializeObject<X27MotorSettings>(
                "{\"Data\":\"CustomProperty\",\"PropertyName\":\" GameData.Boost \"}");
            // The name keeps its text inside brackets with the surrounding spaces dropped, and the
            // old key is gone from what is saved.
            motor.Normalize(0);

            Assert.Equal("[GameData.Boost]", motor.Formula.Expression);
            Assert.DoesNotContain("PropertyName", JsonConvert.SerializeObject(motor));
        }

        [Fact]
        public void NormalizeLeavesFourMotorsOfTwentyOneOrderedSteps()
        {
            X27ControllerSettings controller = JsonConvert.DeserializeObject<X27ControllerSettings>(
                "{\"Motors\":[{\"Steps\":[{\"Percent\":50,\"Position\":100},{\"Percent\":50,\"Position\":200}," +
                "{\"Percent\":7,\"Position\":300},{\"Percent\":0,\"Position\":40}]},null,{},{},{},{}]}");
            // Motor 0 lists percents 50, 50, 7 and 0; the null entry and the extras past four are
            // also handed to Normalize.
            controller.Normalize();

            Assert.Equal(4, controller.Motors.Count);
            Assert.All(controller.Motors, m => Assert.Equal(Enumerable.Range(0, 21).Select(i => i * 5), m.Steps.Select(s => s.Percent)));
            X27MotorSettings first = controller.Motors[0];
            Assert.Equal(40, first.Steps[0].Position);
            Assert.Equal(100, first.Steps[10].Position);
            Assert.DoesNotContain(first.Steps, s => s.Position == 200 || s.Position == 300);
            // Percent 0 keeps 40 and the first 50 keeps 100, while the second 50 (200) and the
            // off-grid 7 (300) are dropped, and every step not given takes its default position.
            Assert.Equal(X27MotorSettings.DefaultSteps()[1].Position, first.Steps[1].Position);
            Assert.Equal(new[] { 0, 1, 2, 3 }, controller.Motors.Select(m => m.Index));
        }

        [Fact]
        public void EditingAScaleKeepsItsRules()
        {
            X27MotorSettings motor = new X27MotorSettings { Data = X27Data.WaterTemperature, MinValue = 40, MaxValue = 140 };
            motor.Normalize(0);
            motor.Steps[0].Position = 100;
            motor.Steps[20].Position = 3100;
            // With ends 100 and 3100 the spacing is 3000 / 20 = 150, so step 1 is 250 and step 10
            // is 100 + 10 × 150 = 1600.
            motor.DistributeEvenly();
            Assert.Equal(new[] { 100, 250, 1600, 3100 },
                new[] { motor.Steps[0].Position, motor.Steps[1].Position, motor.Steps[10].Position, motor.Steps[20].Position });

            Assert.True(motor.IsMonotonic);
            motor.Steps[5].Position = 3000;
            // Step 5 at 3000 rises above the steps after it; a scale falling all the way, as set
            // next, still counts as monotonic.
            Assert.False(motor.IsMonotonic);
            for (int i = 0; i < 21; i++)
                motor.Steps[i].Position = 3000 - i * 100;
            Assert.True(motor.IsMonotonic);

            // Step 10 is 50 % of 40..140, so 90; with MaxValue 240 it is 40 + 0.5 × 200 = 140 °F.
            Assert.Equal("90 °C", motor.Steps[10].ValueLabel);
            motor.Unit = X27Unit.Fahrenheit;
            motor.MaxValue = 240;
            Assert.Equal("140 °F", motor.Steps[10].ValueLabel);
            motor.Data = X27Data.CustomProperty;
            Assert.Equal(X27Unit.None, motor.Unit);
            // Switching to a custom property resets the unit to None, so the label is the bare
            // number.
            Assert.Equal("140", motor.Steps[10].ValueLabel);

            motor.Steps[3].Position = 5000;
            Assert.Equal(X27Protocol.MaxPosition, motor.Steps[3].Position);
            motor.Steps[3].Position = -8;
            // Positions are clamped to 0..MaxPosition, and needle speed to 0..2 below.
            Assert.Equal(0, motor.Steps[3].Position);
            X27ControllerSettings controller = new X27ControllerSettings { NeedleSpeed = 7 };
            Assert.Equal(2, controller.NeedleSpeed);
            controller.NeedleSpeed = -1;
            Assert.Equal(0, controller.NeedleSpeed);
        }

        [Fact]
        public void StatusTextTellsTheControllersState()
        {
            X27ControllerSettings controller = new X27ControllerSettings { SerialNumber = "S9" };
            Assert.Equal("Disconnected", controller.StatusText);
            controller.ConnectedUnits = 1;
            // One connected unit whose firmware has not answered shows as not responding; only v1
            // counts as supported.
            Assert.Equal("Connected - firmware not responding", controller.StatusText);
            controller.FirmwareVersion = 3;
            Assert.Equal("Connected - unsupported firmware v3 (v1 required)", controller.StatusText);
            controller.FirmwareVersion = 1;
            Assert.Equal("Connected - firmware v1", controller.StatusText);
            controller.ConnectedUnits = 2;
            Assert.Equal("Connected - firmware v1 - WARNING: 2 controllers share this serial number", controller.StatusText);
        }
    }
}
