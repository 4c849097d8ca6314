// Stand-in for the app's string decoder: the hidden strings are not decoded here, so R returns
// its argument unchanged. Imported everywhere as a static using (see LanriVio.csproj).
namespace LanriVio.Native;

public static class StringDecoder
{
    public static string R(string encoded) => encoded;
}
