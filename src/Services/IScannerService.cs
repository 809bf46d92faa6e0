using FenbeTia.Scanning;

namespace FenbeTia.Services;

/// <summary>Découverte des scanners, lecture de leurs capacités et acquisition.</summary>
public interface IScannerService
{
    Task<IReadOnlyList<ScannerDevice>> ListDevicesAsync();

    Task<IReadOnlyList<ScanSourceCapabilities>> ReadCapabilitiesAsync(string deviceId);

    Task<ScanResult> ScanAsync(ScanRequest request);
}
