/*
 * Turns voltage and voltage-drop numbers into text with at most two decimals, and gives the column
 * header that matches the output mode.
 */
namespace ZallaNix
{
    /// <summary>
    /// Shared helpers for formatting VD values in schedules and parameter writes.
    /// </summary>
    public static class VoltageDropScheduleFormat
    {
        /// <summary>
        /// A value below minVoltage is wrapped in markers; e.g. 110 with a minimum of 114 gives
        /// "!!! 110 !!!".
        /// </summary>
        public static string GetVoltageString(double voltage, double minVoltage)
        {
            if (voltage < minVoltage)
            {
                return "!!! " + voltage.ToString("0.##") + " !!!";
            }
            else
            {
                return voltage.ToString("0.##");
            }
        }

        /// <summary>
        /// outputMode: 0 = volts only (default), 1 = percent only, 2 = volts (percent).
        /// </summary>
        public static string FormatVoltageDrop(double vdVolts, double startingVoltage, int outputMode)
        {
            // For example, 3 V of 120 gives "2.5%", and mode 2 gives "3 (2.5%)"; a starting
            // voltage of zero or less leaves the percent empty.
            var percentText = startingVoltage > 0
                ? ((vdVolts / startingVoltage) * 100.0).ToString("0.##") + "%"
                : "";

            return outputMode switch
            {
                1 => percentText,
                2 => $"{vdVolts.ToString("0.##")} ({percentText})",
                _ => vdVolts.ToString("0.##")
            };
        }

        /// <summary>
        /// Mode 2 and every other mode except 1 share the volts header.
        /// </summary>
        public static string VoltageDropColumnHeader(int outputMode)
        {
            return outputMode switch
            {
                1 => "Voltage Drop",
                2 => "Voltage Drop (V)",
                _ => "Voltage Drop (V)"
            };
        }
    }
}
