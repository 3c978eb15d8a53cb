/*
 * Describes this workstation's hardware for the server's workstation report: the processor name
 * that Windows records, the physical memory, the display adapters that DXGI lists (software
 * adapters left out) and the client version.
 */
using Microsoft.Win32;
using SelraRo.Contracts;
using Vortice.DXGI;

namespace SelraRo.Client.Services;

public static class WorkstationHardwareProbe
{
    public static WorkstationHardwareDescriptor Read()
    {
        var cpu = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString", null) as string;
        var gpus = new List<string>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint index = 0; factory.EnumAdapters1(index, out var adapter).Success; index++)
            {
                using (adapter)
                {
                    var description = adapter.Description1;
                    if ((description.Flags & AdapterFlags.Software) == 0) gpus.Add(description.Description);
                }
            }
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("workstation-hardware", exception);
        }
        return new WorkstationHardwareDescriptor(
            cpu?.Trim() ?? string.Empty,
            (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            gpus,
            ClientProductInfo.Version);
    }
}
