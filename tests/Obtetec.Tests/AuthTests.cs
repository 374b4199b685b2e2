using System.Net;
using System.Net.Sockets;
using LicenseService;
using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class AuthTests : TempDataTest, IDisposable
{
    private readonly string? _cloudUrl = Environment.GetEnvironmentVariable("OBTETEC_CLOUD_URL");
    private readonly int _port = FreePort();

    public AuthTests() => Environment.SetEnvironmentVariable("OBTETEC_CLOUD_URL", $"http://127.0.0.1:{_port}/api/license");

    /// <summary>Re-implements IDisposable so xunit restores OBTETEC_CLOUD_URL before the base clean-up.</summary>
    public new void Dispose()
    {
        Environment.SetEnvironmentVariable("OBTETEC_CLOUD_URL", _cloudUrl);
        base.Dispose();
    }


    [Fact]
    public async Task TheServiceRefusesLoginAndRegistrationWithItsMessageAndNobodyIsSignedIn()
    {
        using var service = LicenseServiceStandIn.Start(_port);

        var login = await Assert.ThrowsAsync<CloudApiException>(() => CloudAuthClient.LoginAsync("obtetec", "Test1234"));
        Assert.Equal("用户名或密码错误。", login.Message);
        var register = await Assert.ThrowsAsync<CloudApiException>(
            () => CloudAuthClient.RegisterAsync("VRK-AB12-CD34-EF56-GH78", "obtetec", "Test1234"));
        Assert.Equal("激活码无效或已被使用。", register.Message);

        Assert.Null(CloudAuthClient.SessionToken);
        Assert.False(AuthState.IsLoggedIn);
        Assert.False(AuthState.IsActivated);
        Assert.False(await AuthState.RefreshAsync());
    }

    [Fact]
    public async Task AnUnreachableServiceGivesTheNetworkMessage()
    {
        var ex = await Assert.ThrowsAsync<CloudApiException>(() => CloudAuthClient.LoginAsync("obtetec", "Test1234"));
        Assert.Equal("无法连接许可证服务，请检查网络后重试。", ex.Message);
    }

    [Fact]
    public void AForgedLicenceTokenIsRefused()
    {
        var payload = Convert.ToBase64String("{\"license\":\"VSK-AAAA-BBBB-CCCC-DDDD\",\"exp\":4102444800}"u8.ToArray())
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        Assert.False(AuthState.ApplyLicenseToken(payload + ".AAAA"));
        Assert.False(AuthState.IsActivated);
        Assert.Null(AuthState.License);
    }

    [Fact]
    public void ClearSignsOutAndRaisesChanged()
    {
        AuthState.ApplyCloudSession("session-1", "obtetec", null);
        Assert.True(AuthState.IsLoggedIn);
        Assert.False(AuthState.IsActivated);
        var raised = 0;
        Action count = () => raised++;
        AuthState.Changed += count;

        AuthState.Clear();

        AuthState.Changed -= count;
        Assert.Equal(1, raised);
        Assert.False(AuthState.IsLoggedIn);
        Assert.Equal("", AuthState.AccountMasked);
    }
}
