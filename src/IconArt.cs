/*
 * Pixel-art bitmaps for four icons, each a string array with one string per row and one character
 * per cell, plus one Top constant per icon. The character '.' fills cells before and between
 * marks, and other letters mark cells. Heart uses H and W, Key uses H and K, Shells uses H, W, B
 * and K, and Nuke uses H, Y and K. Rows are not padded out to a common width, so code that reads a
 * column must bound it by that row's own length. readonly only fixes which array each field holds,
 * so writing into an element changes the art for every reader.
 */
namespace UtilityDrone;

internal static class IconArt
{
    /// <summary>
    /// Each Top value pairs by name with one array below. These are plain ints, and the code does
    /// not tie them to the array lengths.
    /// </summary>
    internal const int HeartTop = 7;
    internal const int KeyTop = 21;
    internal const int ShellsTop = 13;
    internal const int NukeTop = 17;

    /// <summary>
    /// Holds 50 rows. The W marks run through the body, and the run of leading dots grows row by
    /// row over the last rows. Rows end at their last mark, so their lengths differ.
    /// </summary>
    internal static readonly string[] Heart =
    {
        "................HHHHHH....................HHHHHH",
        ".............HHHHHHHHHHHH..............HHHHHHHHHHHH",
        "............HHHHHHHHHHHHHHH..........HHHHHHHHHHHHHHH",
        "...........HHHHHHHHHHHHHHHHHH......HHHHHHHHHHHHHHHHHH",
        "..........HHHHHHHHHHHHHHHHHHHH....HHHHHHHHHHHHHHHHHHHH",
        ".........HHHHHHHHHHHHHHHHHHHHHH..HHHHHHHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHHHHHWWHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHHHWWHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHHWWWHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHHWWWHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHHWWWWHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHWWHWWHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHWWHWWHHHHHHHHWHHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHWWHWWHHHHHHHWWWHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHWWHHHWWHHHHHHWWWHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHWWHHHWWHHHHHHWWWHHHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHWWHHHWWHHHHHHWWWWHHHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHWWHHHHWWHHHHHWWHWWHHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHWWHHHHWWHHHHHWWHWWHHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHWWHHHHHWWHHHHWWHHWWHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHWWHHHHHHWWHHHHWWHHWWHHHHHHHHHHHHHHHH",
        ".........HHHHHHHHHHHWWHHHHHHWWHHHWWHHHWWHHHHHHHHHHHHHHH",
        ".........WWWWWWWWWWWWWHHHHHHWWHHHWWHHHHWWWWWWWWWWWWHHHH",
        "..........WWWWWWWWWWWHHHHHHHWWHHHWWHHHHWWWWWWWWWWWWHHH",
        "..........HHHHHHHHHHHHHHHHHHHWWHHWWHHHHHHHHHHHHHHHHHHH",
        "...........HHHHHHHHHHHHHHHHHHWWHWWHHHHHHHHHHHHHHHHHHH",
        "...........HHHHHHHHHHHHHHHHHHWWHWWHHHHHHHHHHHHHHHHHHH",
        "............HHHHHHHHHHHHHHHHHWWHWWHHHHHHHHHHHHHHHHHH",
        ".............HHHHHHHHHHHHHHHHWWHWWHHHHHHHHHHHHHHHHH",
        ".............HHHHHHHHHHHHHHHHHWWWHHHHHHHHHHHHHHHHHH",
        "..............HHHHHHHHHHHHHHHHWWWHHHHHHHHHHHHHHHHH",
        "...............HHHHHHHHHHHHHHHWWWHHHHHHHHHHHHHHHH",
        "...............HHHHHHHHHHHHHHHWWWHHHHHHHHHHHHHHHH",
        "................HHHHHHHHHHHHHHHWHHHHHHHHHHHHHHHH",
        ".................HHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "..................HHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "...................HHHHHHHHHHHHHHHHHHHHHHHHHH",
        "....................HHHHHHHHHHHHHHHHHHHHHHHH",
        ".....................HHHHHHHHHHHHHHHHHHHHHH",
        "......................HHHHHHHHHHHHHHHHHHHH",
        ".......................HHHHHHHHHHHHHHHHHH",
        "........................HHHHHHHHHHHHHHHH",
        ".........................HHHHHHHHHHHHHH",
        "..........................HHHHHHHHHHHH",
        "...........................HHHHHHHHHH",
        ".............................HHHHHH",
        "..............................HHHH",
        "...............................HH"
    };

    /// <summary>
    /// Holds 23 rows. The widest rows are 58 characters, while the first rows stop after only a
    /// short run of H. The K block spans rows 7 to 16.
    /// </summary>
    internal static readonly string[] Key =
    {
        "............HHHHHHHHHH",
        "...........HHHHHHHHHHHH",
        ".........HHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHHHHHH",
        "........HHHHHHHHHHHHHHHHHH",
        ".......HHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHHHKKKKKKHHHHHHHH....HHHH",
        "......HHHHHHHKKKKKKKKHHHHHHH....HHHH",
        "......HHHHHHKKKKKKKKKKHHHHHH....HHHH",
        "......HHHHHHKKKKKKKKKKHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHKKKKKKKKKKHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHKKKKKKKKKKHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHKKKKKKKKKKHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHKKKKKKKKKKHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHHKKKKKKKKHHHHHHH....HHHH.........HHHHH...HHHHH",
        "......HHHHHHHHKKKKKKHHHHHHHH....HHHH.........HHHHH...HHHHH",
        ".......HHHHHHHHHHHHHHHHHHHH.....HHHH.........HHHHH...HHHHH",
        "........HHHHHHHHHHHHHHHHHH...................HHHHH...HHHHH",
        "........HHHHHHHHHHHHHHHHHH...................HHHHH...HHHHH",
        ".........HHHHHHHHHHHHHHHH....................HHHHH...HHHHH",
        "...........HHHHHHHHHHHH......................HHHHH...HHHHH",
        "............HHHHHHHHHH.......................HHHHH...HHHHH",
        ".............................................HHHHH...HHHHH"
    };

    /// <summary>
    /// Holds 39 rows. The upper 26 rows carry marks only at their right end. The lower 13 rows
    /// begin after a shorter run of dots and use all four of the array's letters.
    /// </summary>
    internal static readonly string[] Shells =
    {
        "........................................HHHHHHHHHHHHHH",
        "........................................HHHHHHHHHHHHHH",
        "........................................HHHHHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "........................................HHWWHHHHHHHHHH",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKHHWWHHHHHHHHHH",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKHHHHHHHHHHHHHH",
        "..........BBBWWWWWWBKHWWWWWWWWWWWWWWWHHKHHHHHHHHHHHHHH",
        "..........BBBWWWWWWBKHWWWWWWWWWWWWWWWHHKKKKKKKKKKKKKKK",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBBBBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBWWBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBWWBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBWWBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBWWBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBWWBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBWWBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBBBBBBBBBBBBB",
        "..........BBBBBBBBBBKHHHHHHHHHHHHHHHHHHKBBBBBBBBBBBBBB"
    };

    /// <summary>
    /// Holds 31 rows. Y and K appear only inside the H outline, and the last row carries marks only
    /// at its right end.
    /// </summary>
    internal static readonly string[] Nuke =
    {
        "......................HHHHHHHHHH..................HHHHHHHHHH",
        "..................HHHHHHHHHHHHHHHHHH..............HHHHHHHHHH",
        "...............HHHHHHHHHHHHHHHHHHHHHHHH...........HHHHHHHHHH",
        "..............HHHHHHHHHHHHHHHHHHHHHHHHHH..........HHH....HHH",
        "............HHHHHHHHHHHHYYYYYYHHHHHHHHHHHH........HHH....HHH",
        "...........HHHHHHHHHHYYYYYYYYYYYYHHHHHHHHHH.......HHH....HHH",
        "..........HHHHHHHHHHYYYYYYYYYYYYYYHHHHHHHHHH......HHH....HHH",
        ".........HHHHHHHHHHYYKKYYYYYYYYKKYYHHHHHHHHHH.....HHH....HHH",
        "........HHHHHHHHHHYYKKKYYYYYYYYKKKYYHHHHHHHHHHHHHHHHH....HHH",
        ".......HHHHHHHHHHYYKKKKKYYYYYYKKKKKYYHHHHHHHHHHHHHHHH....HHH",
        ".......HHHHHHHHHHYKKKKKKYYYYYYKKKKKKYHHHHHHHHHHHHHHHH....HHH",
        ".......HHHHHHHHHHYKKKKKKKYYYYKKKKKKKYHHHHHHHHHHHHHHHH....HHH",
        "......HHHHHHHHHHYYKKKKKKKYYYYKKKKKKKYYHHHHHHHHHHHHHHH....HHH",
        "......HHHHHHHHHHYKKKKKKKYYKKYYKKKKKKKYHHHHHHHHHHHHHHH....HHH",
        "......HHHHHHHHHHYKKKKKKKYKKKKYKKKKKKKYHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHHHHHYYYYYYYYYKKKKYYYYYYYYYHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHHHHHYYYYYYYYYYKKYYYYYYYYYYHHHHHHHHHHHHHHHHHHHHHH",
        "......HHHHHHHHHHYYYYYYYYYYYYYYYYYYYYYYHHHHHHHHHHHHHHH....HHH",
        ".......HHHHHHHHHHYYYYYYYYKKKKYYYYYYYYHHHHHHHHHHHHHHHH....HHH",
        ".......HHHHHHHHHHYYYYYYYKKKKKKYYYYYYYHHHHHHHHHHHHHHHH....HHH",
        ".......HHHHHHHHHHYYYYYYYKKKKKKYYYYYYYHHHHHHHHHHHHHHHH....HHH",
        "........HHHHHHHHHHYYYYYKKKKKKKKYYYYYHHHHHHHHHHHHHHHHH....HHH",
        ".........HHHHHHHHHHYYYYKKKKKKKKYYYYHHHHHHHHHHHHHHHHHH....HHH",
        "..........HHHHHHHHHHYYKKKKKKKKKKYYHHHHHHHHHH......HHH....HHH",
        "...........HHHHHHHHHHYYYYKKKKYYYYHHHHHHHHHH.......HHH....HHH",
        "............HHHHHHHHHHHHYYYYYYHHHHHHHHHHHH........HHH....HHH",
        "..............HHHHHHHHHHHHHHHHHHHHHHHHHH..........HHH....HHH",
        "...............HHHHHHHHHHHHHHHHHHHHHHHH...........HHH....HHH",
        "..................HHHHHHHHHHHHHHHHHH..............HHHHHHHHHH",
        "......................HHHHHHHHHH..................HHHHHHHHHH",
        "..................................................HHHHHHHHHH"
    };
}
