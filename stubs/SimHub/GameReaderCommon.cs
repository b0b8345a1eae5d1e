// Stands in for the host's telemetry types (GameReaderCommon), which no registry serves: the
// values the plug-in reads from a game, as the host hands them over on each update.
namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }

        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public double Rpms { get; set; }
        public double SpeedKmh { get; set; }
        public double SpeedMph { get; set; }
        public double Fuel { get; set; }
        public double FuelPercent { get; set; }
        public double WaterTemperature { get; set; }
        public double OilTemperature { get; set; }
        public double OilPressure { get; set; }
        public double TurboBar { get; set; }
        public double Throttle { get; set; }
        public double Brake { get; set; }
        public double Clutch { get; set; }
        public string FuelUnit { get; set; }
        public string TemperatureUnit { get; set; }
        public string OilPressureUnit { get; set; }
    }
}
