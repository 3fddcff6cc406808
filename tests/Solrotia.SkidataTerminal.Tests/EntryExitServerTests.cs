using System.IO;
using System.Text;
using Solrotia.EntryExitServer;
using Xunit;

public class EntryExitServerTests
{
  [Fact]
  public void DecodeResponseReadsTheFrame()
  {
    MemoryStream frame = new MemoryStream();
    BinaryWriter writer = new BinaryWriter(frame);
    writer.Write(3); writer.Write(0x0102030405060708UL); writer.Write(-4); writer.Write(16u); writer.Write(5u);
    writer.Write(1700000000L); writer.Write(2912L); writer.Write(1);
    writer.Write(Encoding.ASCII.GetBytes("9990000000000001".PadRight(20, '\0')));
    writer.Write(Encoding.ASCII.GetBytes("TOKEN".PadRight(128, '\0')));
    writer.Write(new byte[100]);

    CPOSCommServiceResponse response = EntryExitServerComm.decodeResponse(frame.ToArray());

    Assert.Equal(3, response.version);
    Assert.Equal(0x0102030405060708UL, response.requestID);
    Assert.Equal(-4, response.responseCode);
    Assert.Equal(1700000000L, response.created);
    Assert.Equal(2912L, response.expiry);
    Assert.Equal(1, response.cardFound);
    Assert.Equal("9990000000000001", Encoding.ASCII.GetString(response.fakeCardNumber, 0, (int)response.fakeCardNumberLength));
    Assert.Equal("TOKEN", Encoding.ASCII.GetString(response.token, 0, (int)response.tokenLength));
  }
}
