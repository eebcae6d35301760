namespace OnvifViewer.Onvif;

/// <summary>
/// One device returned by WS-Discovery.
/// </summary>
public sealed record DiscoveredDevice(
    string Address,
    int Port,
    string XAddr,
    string Name,
    string Hardware);
