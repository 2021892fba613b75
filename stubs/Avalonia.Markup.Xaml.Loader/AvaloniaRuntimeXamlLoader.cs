// Stand-in for the Avalonia.Markup.Xaml.Loader package, which is served only for Avalonia 11.
using System.Globalization;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Media;

namespace Avalonia.Markup.Xaml;

/// <summary>
/// Parses XAML text at run time. Only a <c>ResourceDictionary</c> of plain values is understood —
/// what a theme file holds: <c>SolidColorBrush</c> (Color, Opacity), <c>Color</c>, <c>Thickness</c>,
/// <c>CornerRadius</c>, <c>BoxShadows</c> and the <c>x:String</c>, <c>x:Double</c>,
/// <c>x:Int32</c>, <c>x:Boolean</c> primitives. Anything else raises a <see cref="XamlLoadException"/>.
/// </summary>
public static class AvaloniaRuntimeXamlLoader
{
    const string AvaloniaNs = "https://github.com/avaloniaui";
    const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>Parses <paramref name="xaml"/> into the object its root element describes.</summary>
    public static object Parse(string xaml)
    {
        XElement root;
        try { root = XDocument.Parse(xaml, LoadOptions.SetLineInfo).Root!; }
        catch (System.Xml.XmlException ex) { throw new XamlLoadException(ex.Message, ex); }

        if (root.Name != XName.Get("ResourceDictionary", AvaloniaNs))
            throw Error(root, "only a ResourceDictionary root is supported");

        var dictionary = new ResourceDictionary();
        foreach (var element in root.Elements())
        {
            var key = element.Attribute(XName.Get("Key", XamlNs))?.Value
                ?? throw Error(element, "an entry needs x:Key");
            try { dictionary[key] = ParseValue(element); }
            catch (FormatException ex) { throw Error(element, ex.Message); }
        }
        return dictionary;
    }

    static object ParseValue(XElement element)
    {
        var text = element.Value.Trim();
        if (element.Name.NamespaceName == XamlNs)
        {
            return element.Name.LocalName switch
            {
                "String" => element.Value,
                "Double" => double.Parse(text, CultureInfo.InvariantCulture),
                "Int32" => int.Parse(text, CultureInfo.InvariantCulture),
                "Boolean" => bool.Parse(text),
                _ => throw Error(element, "unsupported primitive"),
            };
        }

        return element.Name.LocalName switch
        {
            "SolidColorBrush" => ParseBrush(element, text),
            "Color" => Color.Parse(text),
            "Thickness" => Thickness.Parse(text),
            "CornerRadius" => CornerRadius.Parse(text),
            "BoxShadows" => BoxShadows.Parse(text),
            _ => throw Error(element, "unsupported element"),
        };
    }

    /// <summary>The colour may be the Color attribute or the element's text; Opacity defaults to 1.</summary>
    static SolidColorBrush ParseBrush(XElement element, string text)
    {
        var color = element.Attribute("Color")?.Value ?? text;
        var opacity = element.Attribute("Opacity")?.Value;
        return new SolidColorBrush(
            Color.Parse(color.Trim()),
            opacity is null ? 1 : double.Parse(opacity, CultureInfo.InvariantCulture));
    }

    static XamlLoadException Error(XElement element, string message)
    {
        var line = ((System.Xml.IXmlLineInfo)element).LineNumber;
        return new XamlLoadException($"<{element.Name.LocalName}> (line {line}): {message}");
    }
}
