// Stand-in for WPF's PresentationCore: the types PelviTia's signatures name, without behaviour.
namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource { }
}
