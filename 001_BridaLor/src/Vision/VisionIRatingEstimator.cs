using System.Globalization;

namespace BridaLor.Vision;

public sealed record VisionIRatingCompetitor(int CarIdx, int Position, int IRating);

/// <summary>
/// Estimates each driver's iRating change from the running order of a race, by the usual
/// pairwise expected-score model: every driver is expected to beat each other one with a chance
/// set by both ratings, and gains the difference between the places won and those expected.
/// </summary>
public static class VisionIRatingEstimator
{
    private static readonly double Br1 = 1600 / Math.Log(2);

    public static IReadOnlyDictionary<int, int> Calculate(IEnumerable<VisionIRatingCompetitor> competitors, bool isRaceSession)
    {
        var field = competitors.Where(c => c.Position > 0 && c.IRating > 0).OrderBy(c => c.Position).ToList();
        var gains = new Dictionary<int, int>();
        if (!isRaceSession || field.Count < 2)
        {
            return gains;
        }

        int count = field.Count;
        for (int index = 0; index < count; index++)
        {
            double rating = field[index].IRating;
            double expected = field.Sum(other => Chance(rating, other.IRating)) - 0.5;
            double won = count - index - 1;
            double fudge = ((count / 2.0) - (index + 1)) / 100;
            gains[field[index].CarIdx] = (int)Math.Round((won - expected - fudge) * 200 / count);
        }

        return gains;
    }

    public static string Format(int iRating, bool full, bool whiteBackground, int? gain)
    {
        if (iRating <= 0)
        {
            return string.Empty;
        }

        return full ? iRating.ToString(CultureInfo.InvariantCulture) : (iRating / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "k";
    }

    public static string FormatGain(int? gain) => gain is { } value ? value.ToString("+0;-0;0", CultureInfo.InvariantCulture) : string.Empty;

    private static double Chance(double rating, double other)
    {
        double a = Math.Exp(-rating / Br1), b = Math.Exp(-other / Br1);
        return (1 - a) * b / ((1 - b) * a + (1 - a) * b);
    }
}
