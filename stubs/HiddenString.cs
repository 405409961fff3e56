// Stand-in for the decoder of the hidden strings in ControllerInfo, which the first commit lacks: it
// decodes nothing and returns its argument unchanged.
namespace f
{
    internal static class Apa4n0P5g
    {
        internal static string AGg8jJRc3qf0FI(string text) => text;
    }
}
