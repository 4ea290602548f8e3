// Stand-in for the hidden-string table: the code hides its own strings behind ai.gi(id).
// This stand-in decodes nothing; it returns the id itself as invariant text.
internal static class ai
{
    internal static string gi(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
