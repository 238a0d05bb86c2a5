// Stand-in for the maker's WPF control library, which is not to be had. BasicBinaryDevice only
// declares a property of this type and never shows it, so the stand-in is an empty class.
namespace WpfCommonControls
{
    public class SplashImageWarningWindow
    {
    }
}
