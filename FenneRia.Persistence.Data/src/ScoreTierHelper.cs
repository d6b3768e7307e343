using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>Maps a 0–100 readiness score to its tier.</summary>
public static class ScoreTierHelper
{
    /// <summary>80 and above is Excellent, 60 Good, 40 Fair, anything lower Poor.</summary>
    public static ScoreTier FromScore(int score) => score switch
    {
        >= 80 => ScoreTier.Excellent,
        >= 60 => ScoreTier.Good,
        >= 40 => ScoreTier.Fair,
        _ => ScoreTier.Poor
    };
}
