/*
 * Runs the Velopack startup hook, then checks that a manual update check from an uninstalled test
 * process reports NotInstalled.
 */
using Tormetec.App.Services;
using Velopack;
using Xunit;

namespace Tormetec.App.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task AManualCheck_AnswersNotInstalledOutsideAnInstall()
    {
        VelopackApp.Build().Run();
        using var service = new UpdateService();

        var result = await service.CheckManuallyAsync();

        Assert.Equal(UpdateService.ManualCheckOutcome.NotInstalled, result.Outcome);
    }
}
