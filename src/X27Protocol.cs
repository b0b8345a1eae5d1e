/*
 * Holds the USB IDs, command bytes and motor limits of the controller protocol, and turns a needle
 * speed into the 15-byte acceleration table the firmware accepts.
 */
namespace SimHubX27
{
    internal static class X27Protocol
    {
        public const int VendorId = 0x04D8;
        public const int ProductId = 0x1EE3;
        public const byte RequiredFirmwareVersion = 1;

        public const byte CmdDoNothing = 0;
        public const byte CmdReadVersionAndSetAccelerationTable = 1;
        public const byte CmdSetTargetPosition = 3;
        public const byte CmdSetRelayOn = 4;
        public const byte CmdSetRelayOff = 5;
        public const byte CmdSetAccelerationTable = 6;

        public const int MotorCount = 4;
        public const int SlotSize = 4;
        public const int MotorSteps = 3780;
        /// <summary>
        /// Valid targets therefore run from 0 to 3779.
        /// </summary>
        public const int MaxPosition = MotorSteps - 1;
        public const int MaxNeedleSpeed = 2;
        public const int DefaultNeedleSpeed = 2;

        /// <summary>
        /// One table for each needle speed from 0 to MaxNeedleSpeed, each made of five pairs of a
        /// position value and a second value.
        /// </summary>
        private static readonly int[][,] AccelerationTables =
        {
            new [,] { { 20, 10 }, { 50, 6 }, { 100, 5 }, { 150, 4 }, { 300, 1 } },
            new [,] { { 20, 9 }, { 50, 5 }, { 100, 4 }, { 150, 3 }, { 300, 0 } },
            new [,] { { 20, 8 }, { 50, 3 }, { 100, 2 }, { 150, 1 }, { 300, 0 } },
        };

        /// <summary>
        /// Speeds are clamped to 0..2. Each pair becomes 3 bytes: the position's high byte, its low
        /// byte, then the second value times 4. For speed 2, the pair {300, 0} gives 0x01, 0x2C, 0.
        /// </summary>
        public static byte[] AccelerationTable(int needleSpeed)
        {
            if(needleSpeed < 0)
            {
                needleSpeed = 0;
            }

            if(needleSpeed > MaxNeedleSpeed)
            {
                needleSpeed = MaxNeedleSpeed;
            }

            var table = AccelerationTables[needleSpeed];
            var payload = new byte[15];
            for(int i = 0; i < 5; i++)
            {
                int position = table[i, 0];
                payload[i * 3] = (byte)(position >> 8);
                payload[(i * 3) + 1] = (byte)(position & 0xFF);
                payload[(i * 3) + 2] = (byte)(table[i, 1] * 4);
            }

            return payload;
        }
    }
}
