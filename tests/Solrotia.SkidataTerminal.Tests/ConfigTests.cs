/*
 * Checks how Config loads a device's XML settings file and how SetParameter parses endpoints and
 * enforces its value rules. Each test builds its own Config, with a DoTrace handler that drops
 * every trace.
 */
using System.IO;
using System.Net;
using SkiData.ElectronicPayment;
using Solrotia.SkidataTerminal;
using Xunit;

public class ConfigTests
{
  static Config newConfig()
  {
    Config config = new Config();
    config.DoTrace += (level, format, args) => { };
    return config;
  }

  [Fact]
  public void LoadParametersFallsBackToTheDeviceNamesFile()
  {
    string folder = Path.GetDirectoryName(typeof(Config).Assembly.Location);
    // The file name is the device name "Exit Lane-2" with its space removed. LoadParameters is
    // expected to fall back to this file when no file matches the id.
    File.WriteAllText(Path.Combine(folder, "ExitLane-2_cfg.xml"),
      "<?xml version=\"1.0\"?><config><UPTEndpoint>127.0.0.2:6400</UPTEndpoint><XmlRespTimeoutSec>7</XmlRespTimeoutSec>"
      + "<TrimSolrotiaReceipt>1</TrimSolrotiaReceipt><Locale>us</Locale></config>");
    Config config = newConfig();

    config.LoadParameters("no such id", "Exit Lane-2");

    Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 6400), config.UPTEndpoint);
    Assert.Equal(7, config.XmlRespTimeoutSec);
    // TrimSolrotiaReceipt "1" is expected to appear as FullTrimReceipt and the locale to be
    // upper-cased. A file that names no Entry/Exit Server endpoint turns that server off.
    Assert.True(config.FullTrimReceipt);
    Assert.Equal("US", config.Locale);
    Assert.False(config.UseEntryExitServer);
  }

  [Fact]
  public void LoadParametersOfANameWithNoUsableCharacterReadsTheDefaultFile()
  {
    Config config = newConfig();

    // Neither "?" nor "" yields a usable file name, so the default file is read and both endpoints
    // keep their loopback defaults.
    config.LoadParameters("?", "");

    Assert.Equal(new IPEndPoint(IPAddress.Loopback, Config.UPT_PORT_DEFAULT), config.UPTEndpoint);
    Assert.Equal(new IPEndPoint(IPAddress.Loopback, Config.EES_PORT_DEFAULT), config.EESEndpoint);
    // When there is no file for either the id or the name, a FileNotFoundException escapes.
    Assert.Throws<FileNotFoundException>(() => newConfig().LoadParameters("missing1", "missing2"));
  }

  [Fact]
  public void SetParameterParsesEndpoints()
  {
    Config config = newConfig();

    config.SetParameter(new Parameter("UPTEndpoint", "127.0.0.2:1234"));
    // An endpoint given without a port takes the default port for that server.
    config.SetParameter(new Parameter("EntryExitServerEndpoint", "127.0.0.3"));
    Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 1234), config.UPTEndpoint);
    Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.3"), Config.EES_PORT_DEFAULT), config.EESEndpoint);

    // An empty value resets the endpoint to loopback on its default port.
    config.SetParameter(new Parameter("UPTEndpoint", ""));
    Assert.Equal(new IPEndPoint(IPAddress.Loopback, Config.UPT_PORT_DEFAULT), config.UPTEndpoint);
  }

  [Fact]
  public void SetParameterKeepsItsValueRules()
  {
    Config config = newConfig();

    // A value that is not a number leaves the timeout at 60.
    config.SetParameter(new Parameter("XmlRespTimeoutSec", "soon"));
    config.SetParameter(new Parameter("CardTokenLength", "14"));
    // The \r\n written here as backslash and letter pairs is expected to become a real CR LF.
    config.SetParameter(new Parameter("AmountToPayPrompt", "Pay:\\r\\n{0}"));

    Assert.Equal(60, config.XmlRespTimeoutSec);
    Assert.Equal(18, config.CardTokenLength);
    Assert.Equal("Pay:\r\n{0}", config.AmountToPayPrompt);
    config.SetParameter(new Parameter("CardTokenLength", "68"));
    Assert.Equal(68, config.CardTokenLength);
    // 68 is accepted, but 14 and 69 both give 18, so an out-of-range length falls back to 18
    // rather than keeping the previous value.
    config.SetParameter(new Parameter("CardTokenLength", "69"));
    Assert.Equal(18, config.CardTokenLength);
  }
}
