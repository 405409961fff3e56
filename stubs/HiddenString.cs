// Stand-in for the decoder of the hidden strings in ControllerInfo, which the first commit lacks: it
// decodes nothing and returns its argument unchanged.
namespace Bee.Strings
{
    internal static class StringDecoder
    {
        internal static string Decode(string text) => text;
    }
}
