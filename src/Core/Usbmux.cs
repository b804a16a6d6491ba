using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CarrierSIM.Core;

/// <summary>Asks the Apple Mobile Device Service (usbmuxd) which devices are attached.</summary>
public static class Usbmux
{
    const int Port = 27015;

    /// <summary>
    /// The UDIDs of the devices attached by USB, in the service's order; null when the service
    /// can't be reached or answers nonsense.
    /// </summary>
    public static async Task<List<string>?> ListUsbDevicesAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, Port, timeout.Token);
            var stream = client.GetStream();
            var body = Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>" +
                "<key>MessageType</key><string>ListDevices</string>" +
                "<key>ProgName</key><string>CarrierSIM</string>" +
                $"<key>ClientVersionString</key><string>CarrierSIM {typeof(Usbmux).Assembly.GetName().Version}</string>" +
                "</dict></plist>");
            // Header: total length, version 1, message 8 (plist), tag; all little-endian.
            var message = new byte[16 + body.Length];
            foreach (var (offset, value) in new[] { (0, message.Length), (4, 1), (8, 8), (12, 1) })
                BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(offset), value);
            body.CopyTo(message, 16);
            await stream.WriteAsync(message, timeout.Token);

            var header = new byte[16];
            await stream.ReadExactlyAsync(header, timeout.Token);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header) - 16;
            if (length is < 0 or > 1 << 20) return null;
            var reply = new byte[length];
            await stream.ReadExactlyAsync(reply, timeout.Token);

            var devices = Value(XDocument.Parse(Encoding.UTF8.GetString(reply)).Root?.Element("dict"), "DeviceList");
            if (devices?.Name != "array") return null;
            return devices.Elements("dict").Select(d => Value(d, "Properties"))
                .Where(p => Value(p, "ConnectionType")?.Value == "USB")
                .Select(p => Value(p, "SerialNumber")?.Value).OfType<string>().ToList();
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException or XmlException)
        {
            return null;
        }
    }

    /// <summary>The element that follows &lt;key&gt;name&lt;/key&gt; in a plist dict.</summary>
    static XElement? Value(XElement? dict, string key) =>
        dict?.Elements("key").FirstOrDefault(k => k.Value == key)?.ElementsAfterSelf().FirstOrDefault();
}
