/*
 * Immutable record of a controller's identity, model, connection, version, channel count and
 * optional USB identity.
 */
namespace RalvaTec.Local.Devices;

public sealed record AssignedController(
    Guid Id,
    long Number,
    Guid ModelId,
    string Name,
    string ConnectionType,
    string Version,
    int Channels,
    UsbDeviceIdentity? Usb = null);
