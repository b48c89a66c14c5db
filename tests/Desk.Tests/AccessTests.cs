namespace Zentario.Desk.Tests;

public class AccessTests
{
    [Fact]
    public void DemoGrantsEverythingAndAuthorizedWithoutEngineGrantsNothing()
    {
        var demo = new DeskAccessState(DeskStartupMode.Demo, "", 0, false, false, false, "", new byte[32], new byte[32], new byte[32]);
        Assert.True(demo.CanWriteIndex && demo.CanSearchIndex && demo.CanWriteVault && demo.CanReadVault && demo.CanEncryptFiles && demo.CanDecryptFiles && demo.CanUseUtilityPages);
        var authorized = new DeskAccessState(DeskStartupMode.Authorized, "", 30, false, false, false, "", new byte[32], new byte[32], new byte[32]);
        Assert.False(authorized.CanWriteIndex || authorized.CanSearchIndex || authorized.CanWriteVault || authorized.CanReadVault || authorized.CanEncryptFiles || authorized.CanDecryptFiles || authorized.CanUseUtilityPages);
    }
}
