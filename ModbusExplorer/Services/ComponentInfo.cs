/*
 * One third-party component of the bill of materials, as the oss page lists it.
 */
namespace ModbusExplorer.Services;

public record ComponentInfo(string Name, string Version, string License);
