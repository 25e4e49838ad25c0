/*
 * Holds one immutable record pairing a Steward, a Decision and a Time.
 */
using System;



using System.Text.Json;

namespace DalraTor
{
    #region C# Data Types
    


    public sealed record DecisionVoteInput(
        string Steward,
        string Decision,
        DateTime Time);
    #endregion
    
}
