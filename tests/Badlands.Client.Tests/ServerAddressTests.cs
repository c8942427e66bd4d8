/*
 * Checks parsing of host:port text. The split falls at the last colon, so a host that holds colons
 * itself, like ::1, survives. A missing host, a missing or non-numeric port, or a port outside 1
 * to 65535 yields null.
 */
using Badlands.ServerClient;
using Xunit;

namespace Badlands.Client.Tests;

public class ServerAddressTests
{
    [Fact]
    public void Reads_host_and_port_split_at_the_last_colon()
    {
        Assert.Equal(new ServerAddress("localhost", 9000), ServerAddress.Parse("localhost:9000"));
        Assert.Equal(new ServerAddress("::1", 65535), ServerAddress.Parse("::1:65535"));
        Assert.Equal("localhost:9000", ServerAddress.Parse("localhost:9000")!.ToString());
    }

    [Theory]
    [InlineData("localhost")]
    [InlineData(":9000")]
    [InlineData("localhost:")]
    [InlineData("localhost:0")]
    [InlineData("localhost:65536")]
    [InlineData("localhost:nine")]
    public void Refuses_an_address_without_a_host_or_a_valid_port(string text)
    {
        Assert.Null(ServerAddress.Parse(text));
    }
}
