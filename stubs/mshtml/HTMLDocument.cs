// Stand-in for Microsoft.mshtml, the COM interop assembly of the Microsoft HTML Object Library,
// which no package registry serves. Only what MainView.xaml.cs uses: HTMLDocument (it casts
// WebBrowser.Document to it with `as`) and getElementById, whose result it compares with null.
// It is declared as the document's IHTMLDocument3 dispatch interface, so the cast and the call
// reach the browser's real document object through COM.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport]
    [Guid("3050F485-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        [DispId(1088)]
        object getElementById(string v);
    }
}
