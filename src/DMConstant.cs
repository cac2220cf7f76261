using System;

namespace ZallaNix
{
    public static class DMConstant
    {
        public const double ANGLE_90_DEGREE_IN_RADIAN = Math.PI / 2.0;
    }

    /// <summary>
    /// Which command link of DMUtil.DoTaskDialog Enter picks: Right is the second of two.
    /// </summary>
    public static class DMTaskDialogOptions
    {
        public const int Right = 2;
    }
}

namespace ZallaNix
{
    /// <summary>
    /// The project's "iBatteryUnit" option: 0 amps, 1 milliamps (as Options.iUnit_A and iUnit_milliA).
    /// </summary>
    public enum BatteryUnits
    {
        A = 0,
        mA = 1,
    }
}
