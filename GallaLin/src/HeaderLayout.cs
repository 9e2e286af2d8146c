/*
 * Shows the brand only when the header is at least 1080 wide.
 */
namespace GallaLin;

internal static class HeaderLayout
{
    internal static bool ShowBrand(double width) => width >= 1080;
}
