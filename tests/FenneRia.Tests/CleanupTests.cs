using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using M365StandIn;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Part 012's cleanup jobs through JobService and the services as Program registers them, signed in
/// to the Microsoft 365 stand-in, with no licence.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class CleanupTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    [Fact]
    public async Task An_unlicensed_cleanup_run_fails_with_the_licence_message_and_deletes_nothing()
    {
        // On top of the core set, this adds the write, recycle-bin and outcome services that
        // cleanup execution depends on.
        using var sp = ServicesCoreTests.Services(s =>
        {
            s.AddSingleton<IGraphWriteService>(sp => new GraphWriteService(sp.GetRequiredService<GraphBrowsingService>()));
            s.AddHttpClient<IRecycleBinService, RecycleBinService>();
            s.AddSingleton<IRecycleBinCacheService, RecycleBinCacheService>().AddSingleton<IRecycleBinItemsRepository, RecycleBinItemsRepository>();
            s.AddSingleton<IRemediationOutcomeRepository, RemediationOutcomeRepository>();
            s.AddSingleton<ICleanupExecutionService, CleanupExecutionService>();
        });
        var auth = sp.GetRequiredService<IAuthService>();
        auth.ActivatePreparedSession(await auth.PrepareServiceAccountLoginAsync(StandInFixture.TenantId,
            ServicesCoreTests.ClientId, "", StandInFixture.User, StandInFixture.Password, CancellationToken.None));
        // Tenant initialisation runs only after the prepared session is active.
        sp.GetRequiredService<IPostLoginInitializer>().InitializeTenantRequired(StandInFixture.TenantId);
        var library = fixture.StandIn.Tenant.Libraries("Sales").Single(l => l.Name == "Documents");
        // This is a real file in the library, and its survival afterwards is what proves nothing
        // was deleted.
        File.WriteAllText(library.Full("noise.tmp"), "~");
        var jobs = sp.GetRequiredService<IJobService>();

        var request = new CleanupExecuteRequest
        {
            DriveId = library.DriveId,
            Actions = [new CleanupAction { Type = CleanupActionTypes.Delete, ItemId = Library.ItemId("noise.tmp") }],
        };
        var jobId = (await jobs.QueueJobsAsync([new CleanupNoiseJob(request, sp.GetRequiredService<ICleanupExecutionService>(), jobs)]))[0];
        // This polls at most 600 × 100 ms, about a minute, and stops as soon as the job reads
        // Failed. If it never fails, the assertion below reports whatever status it reached.
        for (var i = 0; i < 600 && jobs.GetJobRecord(jobId)!.Status != JobStatus.Failed; i++) await Task.Delay(100);

        var row = jobs.GetJobRecord(jobId)!;
        // Status and message are compared as one tuple, so a failure shows both at once.
        Assert.Equal((JobStatus.Failed, "The 'deep-cleanup' feature requires a Pro license."), (row.Status, row.ErrorMessage));
        Assert.True(library.Exists("noise.tmp"));
    }
}
