namespace WeTank
{
    /// <summary>
    /// One map: either a 21x14 grid of cells, or the untouched original arena.
    ///
    /// Grid notation (21 columns, 14 rows, left to right, top to bottom):
    ///   '.' / ' ' open ground
    ///   'l' birch block
    ///   'o' oak block
    ///   'd' dark-oak block
    ///   'x' birch or dark-oak block, whichever the cell parity picks
    ///   'L', 'O', 'D', 'X' the same, two blocks high
    ///   '1'..'9' spawn points; on the first or last row or column a point is
    ///       moved half a block away from the outer wall
    /// Any other character is open ground.
    /// </summary>
    public sealed class ArenaMap
    {
        public readonly string Name;
        /// <summary>Rows of the grid above. Null keeps the original arena.</summary>
        public readonly string[] Rows;

        /// <summary>
        /// Rows are stored as given, without checking the row count or width against Columns and
        /// Rows.
        /// </summary>
        public ArenaMap(string name, string[] rows)
        {
            Name = name;
            Rows = rows;
        }

        /// <summary>
        /// Only a null Rows counts as classic; an empty array is not treated as the original arena.
        /// </summary>
        public bool IsClassic => Rows == null;
    }

    public static class ArenaMaps
    {
        /// <summary>
        /// Every row string must be exactly this many characters, and each grid must have Rows
        /// strings.
        /// </summary>
        public const int Columns = 21;
        public const int Rows = 14;
        /// <summary>
        /// Index 1 in All is Crossroads, so reordering All changes the default map.
        /// </summary>
        public const int DefaultIndex = 1;

        /// <summary>
        /// Maps are addressed by position, so inserting or reordering entries changes which map a
        /// stored index selects. Classic must stay at 0, because Clamp falls back to it.
        /// </summary>
        public static readonly ArenaMap[] All =
        {
            new ArenaMap("Classic", null),

            // Birch lanes and dark posts around an open centre.
            new ArenaMap("Crossroads", new[]
            {
                "1.........5.........2",
                ".....................",
                "..d.....L...L.....d..",
                "........l...l........",
                "....lllll...lllll....",
                ".....................",
                "7..D.............d...",
                "...d.............D..8",
                ".....................",
                "....lllll...lllll....",
                "........l...l........",
                "..d.....L...L.....d..",
                ".....................",
                "3.........6.........4"
            }),

            // Mixed corner clusters, oak posts and a centre block.
            new ArenaMap("Lumber Yard", new[]
            {
                "1.........5.........2",
                ".....................",
                "..xX...o.....o...xx..",
                "..Xx......O......xX..",
                ".....................",
                ".....................",
                "7........xXx...d.....",
                ".....d...xXx........8",
                ".....................",
                ".....................",
                "..Xx......O......xX..",
                "..xx...o.....o...Xx..",
                ".....................",
                "3.........6.........4"
            }),

            // Four corner keeps, two walled courtyards and a dark centre post.
            new ArenaMap("Fortress", new[]
            {
                "1.........5.........2",
                ".....................",
                "..XX.............XX..",
                "..XX..Xxx...xxX..XX..",
                "......x.......x......",
                "......x.......x......",
                "7.........D..........",
                "..........D.........8",
                "......x.......x......",
                "......x.......x......",
                "..XX..Xxx...xxX..XX..",
                "..XX.............XX..",
                ".....................",
                "3.........6.........4"
            }),

            // Two long dark walls offset against each other, with oak posts
            // and a centre block, make a winding route across the arena.
            new ArenaMap("Switchback", new[]
            {
                "1.........5.........2",
                ".....................",
                ".....................",
                "...dddddddddd........",
                ".................o...",
                ".................o...",
                "7........xXx.....o...",
                "...o.....xXx........8",
                "...o.................",
                "...o.................",
                "........dddddddddd...",
                ".....................",
                ".....................",
                "3.........6.........4"
            })
        };

        public static int Count => All.Length;

        /// <summary>
        /// Out-of-range indices map to 0, which is Classic, not DefaultIndex. With five maps,
        /// Clamp(5) and Clamp(-1) both return 0, and Clamp(4) returns 4.
        /// </summary>
        public static int Clamp(int index)
        {
            return index >= 0 && index < All.Length ? index : 0;
        }

        public static ArenaMap Get(int index)
        {
            return All[Clamp(index)];
        }

        /// <summary>
        /// Any int gives a name, because Get clamps first.
        /// </summary>
        public static string NameOf(int index)
        {
            return Get(index).Name;
        }
    }
}
