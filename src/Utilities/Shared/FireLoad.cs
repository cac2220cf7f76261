using System;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// A named fire load (amperes in standby and in alarm) and how many of it there are. Two
    /// loads are equal when their name and both currents are, whatever their quantity, so that
    /// equal loads can be counted together.
    /// </summary>
    public class FireLoad : IEquatable<FireLoad>
    {
        public string Name { get; set; } = "";
        public double StandbyLoad { get; set; }
        public double AlarmLoad { get; set; }
        public int Quantity { get; set; }

        public bool Equals(FireLoad other) =>
            other != null && Name == other.Name && StandbyLoad == other.StandbyLoad && AlarmLoad == other.AlarmLoad;

        public override bool Equals(object obj) => Equals(obj as FireLoad);

        public override int GetHashCode() => HashCode.Combine(Name, StandbyLoad, AlarmLoad);

        public override string ToString() => Name;
    }
}
