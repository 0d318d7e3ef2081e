/*
 * Lists the third-party components named in the CycloneDX bill of materials that is embedded in
 * the entry assembly, leaving out names starting with "System." and sorting by name. A missing
 * assembly or empty resource leaves the list empty.
 */
using System.Reflection;
using QuateLin.Framework.Resource;
using ModbusExplorer.Services;
using QuateLin.Stonehenge.Core;
using QuateLin.Stonehenge.ViewModel;

namespace ModbusExplorer.ViewModels;

public class OssVm : ActiveViewModel
{
    public ComponentInfo[] Components { get; private set; } = [];

    public OssVm(AppSession session)
        : base(session)
    {
    }

    public override void OnLoad()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null)
        {
            return;
        }

        var xml = ResourceLoader.LoadString(assembly, "ModbusExplorer.bom.xml");
        if (string.IsNullOrWhiteSpace(xml))
        {
            return;
        }
        Components = BomLoader.LoadFromCycloneDxXml(xml)
            .Where(info => !info.Name.StartsWith("System."))
            .OrderBy(info => info.Name)
            .ToArray();
    }
}
