/*
 * Checks X27Protocol.AccelerationTable: its 15-byte length, how its last two rows are packed at
 * speed 0, and that out-of-range speeds give the table of the nearest end.
 */
using Xunit;

namespace SimHubX27.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void AccelerationTablePacksEachRowAndClampsTheSpeed()
        {
            byte[] slowest = X27Protocol.AccelerationTable(0);
            Assert.Equal(15, slowest.Length);
            // Row { 150, 4 } packs as position high, position low, value times 4.
            Assert.Equal(new byte[] { 0, 150, 16 }, new[] { slowest[9], slowest[10], slowest[11] });
            // Row { 300, 1 }: 300 is 0x012C, so high byte 1 and low byte 44, then 1 times 4 gives
            // 4.
            Assert.Equal(new byte[] { 1, 44, 4 }, new[] { slowest[12], slowest[13], slowest[14] });
            Assert.Equal(slowest, X27Protocol.AccelerationTable(-3));
            Assert.Equal(X27Protocol.AccelerationTable(2), X27Protocol.AccelerationTable(9));
            Assert.NotEqual(slowest, X27Protocol.AccelerationTable(2));
        }
    }
}
