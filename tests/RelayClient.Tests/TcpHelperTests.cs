/*
 * Checks that ParseDeviceId trims a host:port pair and throws on each bad shape.
 */
using RelayClient.Connection.Helper;

namespace RelayClient.Tests;

public class TcpHelperTests
{
    [Fact]
    public void ParseDeviceId_RejectsEachMalformedPart()
    {
        Assert.Equal(("127.0.0.1", 9100), TcpHelper.ParseDeviceId(" 127.0.0.1 : 9100 "));

        // A blank id throws ArgumentException; the other malformed ids (no port, empty host, a
        // name instead of an address, port 0) throw FormatException.
        Assert.Throws<ArgumentException>(() => TcpHelper.ParseDeviceId(" "));
        Assert.Throws<FormatException>(() => TcpHelper.ParseDeviceId("127.0.0.1"));
        Assert.Throws<FormatException>(() => TcpHelper.ParseDeviceId(" :9100"));
        Assert.Throws<FormatException>(() => TcpHelper.ParseDeviceId("printer:9100"));
        Assert.Throws<FormatException>(() => TcpHelper.ParseDeviceId("127.0.0.1:0"));
    }
}
