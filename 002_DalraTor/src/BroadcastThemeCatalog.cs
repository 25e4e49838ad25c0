/*
 * Holds a fixed list of broadcast color themes and maps a requested id to one of them. Get first
 * rewrites a few alias ids to catalog ids, then searches All for an exact id match. Any id that
 * still matches nothing falls back to the first entry, so Get returns a theme instead of null.
 */
using System.Windows;

namespace DalraTor;

public static class BroadcastThemeCatalog
{
    /// <summary>
    /// Each entry takes an id, a display name and eight #AARRGGBB color strings. The first entry is
    /// also Get's fallback, so reordering the list changes that default.
    /// </summary>
    public static IReadOnlyList<BroadcastTheme> All { get; } =
    [
        new("control-red", "Control Red", "#FFFF0000", "#FFFFFFFF", "#E8141414", "#F5222222", "#FFF7F7F7", "#FFAAAAAA", "#FF48D58B", "#FFFFB020"),
        new("gt", "GT", "#FFCE241B", "#FFFFFFFF", "#E8181A1B", "#FF222526", "#FFFFFFFF", "#FFCDCDCD", "#FF18A153", "#FFFFC400"),
        new("gt3", "GT3 fahren", "#FFFFD400", "#FFFFFFFF", "#D91A242B", "#ED182129", "#FFFFFFFF", "#FFC5CED3", "#FF119849", "#FFFFD400"),
        new("black", "Black", "#FFFFC400", "#FFFFFFFF", "#F0000000", "#FF080808", "#FFFFFFFF", "#FFCCCCCC", "#FF149855", "#FFFFC400"),
        new("blue", "Blue", "#FF1464F4", "#FFFFFFFF", "#B5223036", "#FF253947", "#FFFFFFFF", "#FFD1D8DA", "#FF189B52", "#FFFFC400"),
        new("yellow", "Yellow", "#FFFFD000", "#FFFFFFFF", "#C924292C", "#E5303335", "#FFFFFFFF", "#FFE0E0E0", "#FF189B52", "#FFFFD000"),
        new("endurance-lime", "Endurance Lime", "#FFD8FF32", "#FFFFFFFF", "#E80E100D", "#F51C2018", "#FFF7F8F2", "#FFA8ADA0", "#FF62E79A", "#FFFFC247"),
        new("touring-orange", "Touring Orange", "#FFFF6A00", "#FFFFFFFF", "#EA151311", "#F528211D", "#FFFFF8F2", "#FFB6AAA2", "#FF4EDD96", "#FFFFC247"),
        new("heritage-gold", "Heritage Gold", "#FFD7B45C", "#FFFFF8E8", "#EC111111", "#F525231D", "#FFFFF8E8", "#FFBDB6A5", "#FF65D795", "#FFFFC65A"),
        new("night-mono", "Night Mono", "#FFF2F2F2", "#FFB8B8B8", "#EC0B0B0B", "#F51D1D1D", "#FFFFFFFF", "#FFA0A0A0", "#FFFFFFFF", "#FFD0D0D0")
    ];

    public static BroadcastTheme Get(string id)
    {
        // Aliases match exactly and are case-sensitive; for example "dtm" becomes "gt3" and then
        // resolves to the GT3 fahren entry.
        id = id switch
        {
            "gtwc" => "gt",
            "dtm" => "gt3",
            "porsche-cup" => "black",
            "dsrc" => "blue",
            "adac-gt3" => "yellow",
            _ => id
        };

        // An unknown id such as "red" finds no match and returns All[0], the control-red theme.
        return All.FirstOrDefault(theme => theme.Id == id) ?? All[0];
    }
}
