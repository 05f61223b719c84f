// Stand-in for Microsoft.mshtml, the COM interop assembly of the Microsoft HTML Object Library,
// which no package registry serves. Only what MainView.xaml.cs uses: HTMLDocument (it casts
// WebBrowser.Document to it with `as`) and getElementById, whose result it compares with null.
// Nothing implements it here; the real COM document object is not this interface, so on a real
// machine the cast gives null.
namespace mshtml
{
    public interface HTMLDocument
    {
        object getElementById(string elementId);
    }
}
