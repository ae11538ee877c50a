// Stand-in for the program's own string table, which is hidden and not in this repository. It decodes
// nothing and holds none of the strings: every id gives the marker "#" + id (for example "#9821"), never
// empty, so that StartsWith, Replace and Format keep working on it.
internal static class ResourceStrings
{
    public static string LookupString(int id)
    {
        return "#" + id;
    }
}
