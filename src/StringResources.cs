// Stand-in for the product's hidden string table, which is not part of this project. The
// numbered look-ups are how the product hides its own strings, so nothing is decoded here and
// no text stands in their place: each id comes back as "#" and its number.

static class StringResources
{
    public static string Lookup(int id)
    {
        // PipeClient.SendCommand formats this one with the instance name, so the name still
        // reaches the service.
        if (id == 27076)
            return "#27076 {0}";

        return "#" + id;
    }
}
