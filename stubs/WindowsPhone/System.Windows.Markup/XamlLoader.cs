// Stand-in for Silverlight's XAML loading (Windows Phone runtime stand-in).
using System;
using System.IO;

namespace System.Windows.Markup
{
    internal static class XamlLoader
    {
        internal static void LoadComponent(object component, Uri uri) { }
        internal static Stream OpenResource(Uri uri) { return null; }
        internal static object CreatePage(Uri uri) { throw new NotImplementedException(); }
    }
}
