/*
 * Reads the components of a CycloneDX bill of materials (XML, any schema version): name, version
 * and the license ids, names or expressions.
 */
using System.Xml.Linq;

namespace ModbusExplorer.Services;

public static class BomLoader
{
    public static IEnumerable<ComponentInfo> LoadFromCycloneDxXml(string xml) =>
        XDocument.Parse(xml).Descendants()
            .Where(e => e.Name.LocalName == "components")
            .SelectMany(e => e.Elements().Where(c => c.Name.LocalName == "component"))
            .Select(c => new ComponentInfo(Text(c, "name"), Text(c, "version"), License(c)))
            .ToArray();

    private static XElement? Child(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

    private static string Text(XElement e, string name) => Child(e, name)?.Value.Trim() ?? string.Empty;

    private static string License(XElement component) => string.Join(", ",
        Child(component, "licenses")?.Elements()
            .Select(l => l.Name.LocalName == "expression" ? l.Value.Trim() : Text(l, "id") is { Length: > 0 } id ? id : Text(l, "name"))
            .Where(s => s.Length > 0) ?? []);
}
