/*
 * Holds the per-side percentages and whether either fan is above zero. Clone gives subscribers an
 * independent copy, and HasSameValues compares all three fields, returning false for null.
 */
namespace BridaLor.Wind;

public sealed class WindOutput
{
    public int LeftPower { get; set; }

    public int RightPower { get; set; }

    public bool FansEnabled { get; set; }

    public WindOutput Clone()
    {
        return new WindOutput
        {
            LeftPower = LeftPower,
            RightPower = RightPower,
            FansEnabled = FansEnabled
        };
    }

    public bool HasSameValues(WindOutput other)
    {
        return other is not null &&
            LeftPower == other.LeftPower &&
            RightPower == other.RightPower &&
            FansEnabled == other.FansEnabled;
    }
}
