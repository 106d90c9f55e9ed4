/*
 * Reads a JSON "device_info" message from a USB-attached device into an identity record: a base
 * channel count plus optional expander modules. Parse builds the record and then calls Validate,
 * which checks identifier characters, text lengths, the protocol value and the channel layout. Any
 * rule failure, and any parse error of the filtered kinds, becomes a ClientException with
 * "UsbInvalidIdentity". SameTopology compares device id, base channels and expanders sorted by
 * start channel, and ignores firmware, port and models.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.Json;

namespace RalvaTec.Local.Devices;

public sealed record UsbExpander(
    string DeviceId,
    int Channels,
    int StartChannel,
    string? Model = null);

public sealed record UsbDeviceIdentity(
    string DeviceId,
    string DeviceType,
    string Firmware,
    int Protocol,
    int BaseChannels,
    IReadOnlyList<UsbExpander> Expanders,
    bool TopologyReported,
    string Port,
    string? Model = null)
{
    /// <summary>True when both identities describe the same device and expander channel layout.</summary>
    public bool SameTopology(UsbDeviceIdentity other) =>
        DeviceId == other.DeviceId
        && BaseChannels == other.BaseChannels
        && Expanders.Select(e => (e.DeviceId, e.Channels, e.StartChannel)).OrderBy(e => e.StartChannel)
            .SequenceEqual(other.Expanders.Select(e => (e.DeviceId, e.Channels, e.StartChannel))
                .OrderBy(e => e.StartChannel));

    /// <summary>
    /// Total channels across the base unit and all expanders; for example 10 base channels plus one
    /// 6-channel expander gives 16.
    /// </summary>
    public int Channels => BaseChannels + Expanders.Sum(x => x.Channels);

    public void Validate()
    {
        if (Model is not null && (!Ascii(Model) || Model.Length > 80)
            || Expanders.Any(e => e.Model is not null && (!Ascii(e.Model) || e.Model.Length > 80)))
        {
            throw new Storage.ClientException("UsbInvalidIdentity");
        }

        // An expander must start right after the base channels and carry 6 channels on a
        // 10-channel base, otherwise 8, so the 16-channel cap holds: base 8 plus 8 starting at 9
        // passes, but base 16 with any expander gives 24 and fails. Expanders are accepted only
        // when the message carried an expanders list.
        var valid = Ascii(DeviceId) && Ascii(DeviceType) && DeviceType.StartsWith("ralvatec_", StringComparison.Ordinal)
            && DeviceType.Length <= 80 && Firmware.Length is >= 1 and <= 40 && !Firmware.Any(char.IsControl)
            && Protocol == 1 && BaseChannels is 8 or 10 or 16 && Expanders.Count <= 1 && Channels <= 16
            && !string.IsNullOrWhiteSpace(Port) && Port.Length <= 250 && !Port.Any(char.IsControl)
            && Expanders.All(e => Ascii(e.DeviceId)
                && e.Channels == (BaseChannels == 10 ? 6 : 8)
                && e.StartChannel == BaseChannels + 1
                && e.DeviceId != DeviceId)
            && (TopologyReported || Expanders.Count == 0);
        if (!valid) throw new Storage.ClientException("UsbInvalidIdentity");
    }

    /// <summary>
    /// Accepts 1 to 100 characters drawn from ASCII letters, digits, '-' and '_'; an empty string
    /// fails.
    /// </summary>
    internal static bool Ascii(string id) => id.Length is >= 1 and <= 100
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Parses a firmware identity.</summary>
    public static UsbDeviceIdentity Parse(string json, string port)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.GetProperty("type").GetString() != "device_info")
            {
                throw new Storage.ClientException("UsbInvalidIdentity");
            }

            var expanders = new List<UsbExpander>();
            // True whenever the "expanders" key exists, even for an empty array.
            var topologyReported = root.TryGetProperty("expanders", out var rows);
            // When "base_channels" is absent, "beds" is taken as the base count, so the later beds
            // check compares it with a total that may include expanders.
            var baseChannels = root.TryGetProperty("base_channels", out var reportedBase)
                ? reportedBase.GetInt32()
                : root.GetProperty("beds").GetInt32();
            if (topologyReported)
            {
                // A non-array value makes EnumerateArray throw InvalidOperationException, which
                // the catch below turns into the identity error.
                foreach (var row in rows.EnumerateArray())
                {
                    expanders.Add(new UsbExpander(
                        row.GetProperty("device_id").GetString()!,
                        row.GetProperty("channels").GetInt32(),
                        row.GetProperty("start_channel").GetInt32(),
                        row.TryGetProperty("model", out var expanderModel) ? expanderModel.GetString() : null));
                }
            }

            var identity = new UsbDeviceIdentity(
                root.GetProperty("device_id").GetString()!,
                root.GetProperty("device").GetString()!,
                root.GetProperty("firmware").GetString()!,
                root.GetProperty("protocol").GetInt32(),
                baseChannels,
                expanders,
                topologyReported,
                port,
                root.TryGetProperty("model", out var model) ? model.GetString() : null);
            identity.Validate();
            // If both counts are sent, "beds" must equal the validated total, e.g. base_channels 8
            // with one 8-channel expander requires beds 16.
            if (root.TryGetProperty("beds", out var beds) && beds.GetInt32() != identity.Channels)
            {
                throw new Storage.ClientException("UsbInvalidIdentity");
            }

            return identity;
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidOperationException or KeyNotFoundException
                or ArgumentException or NullReferenceException or FormatException or OverflowException)
        {
            throw new Storage.ClientException("UsbInvalidIdentity");
        }
    }
}
