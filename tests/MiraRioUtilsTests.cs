using MiraRio;
using Xunit;

/// <summary>
/// Text helpers through their out-BSTR twins, as the host calls them.
/// </summary>
public class MiraRioUtilsTests
{
    [Fact]
    public void TextHelpersRoundTrip()
    {
        MiraRioUtils.MiraRioEncode8Bit("ação€", out string vText);
        Assert.Equal("ação?", vText);
        MiraRioUtils.MiraRioBase64Encode("é", out vText);
        Assert.Equal("w6k=", vText);
        MiraRioUtils.MiraRioBase64Decode(vText, out vText);
        Assert.Equal("é", vText);
        MiraRioUtils.MiraRioFramework(out vText);
        Assert.Equal("4.8.1", vText);
    }
}
