/*
 * Checks how the schedule formats voltage drop: mode 0 shows volts, mode 1 the percentage (3/120 =
 * 2.5%), and mode 2 both.
 */
using Xunit;

namespace ZallaNix.Tests
{
    public class VoltageDropFormatTests
    {
        [Fact]
        public void ScheduleShowsDropInTheChosenModeAndFlagsLowVoltage()
        {
            Assert.Equal("3", VoltageDropScheduleFormat.FormatVoltageDrop(3, 120, 0));
            Assert.Equal("2.5%", VoltageDropScheduleFormat.FormatVoltageDrop(3, 120, 1));
            Assert.Equal("3 (2.5%)", VoltageDropScheduleFormat.FormatVoltageDrop(3, 120, 2));
            // With a source voltage of zero, no percentage is written and the parentheses are left
            // empty.
            Assert.Equal("3 ()", VoltageDropScheduleFormat.FormatVoltageDrop(3, 0, 2));
            // A voltage below the 16 V limit is flagged with exclamation marks, while 20.4 is not.
            Assert.Equal("!!! 15.5 !!!", VoltageDropScheduleFormat.GetVoltageString(15.5, 16));
            Assert.Equal("20.4", VoltageDropScheduleFormat.GetVoltageString(20.4, 16));
        }
    }
}
