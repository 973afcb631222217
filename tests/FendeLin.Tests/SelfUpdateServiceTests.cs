/*
 * Checks that TryUpdateOnLaunchAsync returns false and writes no .new file when the served version
 * is not newer, when the body is not JSON, and when the document is missing.
 */
using FendeLin.Core.UpdateSelf;

namespace FendeLin.Tests;

// The running executable here is the dotnet host: no test may serve a newer version.
public class SelfUpdateServiceTests
{
    [Fact]
    public async Task TryUpdateOnLaunchAsync_NotNewerOrUnreadable_ReturnsFalseAndWritesNothing()
    {
        using var server = new LoopbackServer();
        // Version 0.0.1 is not newer than the host's version, so no executable should be fetched.
        server.Add("/launcher/latest.json", $"{{\"version\":\"0.0.1\",\"url\":\"{server.BaseUrl}/launcher/FendeLin.Launcher.exe\"}}");
        server.Add("/launcher/html.json", "<html></html>");
        using var http = new HttpClient();
        var service = new SelfUpdateService(http);

        Assert.False(await service.TryUpdateOnLaunchAsync(server.BaseUrl + "/launcher/latest.json", CancellationToken.None));
        Assert.False(await service.TryUpdateOnLaunchAsync(server.BaseUrl + "/launcher/html.json", CancellationToken.None));
        Assert.False(await service.TryUpdateOnLaunchAsync(server.BaseUrl + "/launcher/missing.json", CancellationToken.None));

        // Three requests means only the three JSON documents were fetched and the executable URL
        // never was.
        Assert.Equal(3, server.Requests);
        Assert.False(File.Exists(Environment.ProcessPath + ".new"));
    }
}
