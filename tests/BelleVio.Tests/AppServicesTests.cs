using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelleVio.Own;
using BelleVio.Own.Network;
using BelleVio.Own.Updates;

namespace BelleVio.Tests;

/// <summary>The app's update check, capture history writer and capture study, each on the app's own path.</summary>
public class AppServicesTests : TempFolder
{
    /// <summary>Answers every request with one fixed document, as the feed host would; nothing leaves the process.</summary>
    sealed class Feed(string body, string type = "application/json") : HttpMessageHandler
    {
        public readonly List<HttpRequestMessage> Requests = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Requests.Add(request);
            var content = new StringContent(body, Encoding.UTF8);
            content.Headers.ContentType = new(type);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = content });
        }
    }

    static string Release(string version = "1.2.0", string? url = null, string extra = "") => $$"""
        {
          "schema": 1,
          "product": "bellevio-independent",
          "version": "{{version}}",
          "channel": "preview",{{extra}}
          "releasedAt": "2026-06-01T00:00:00Z",
          "notes": [ "Счётчик лечения по сетевому трафику.", "Поиск кубов." ],
          "installer": {
            "url": "{{url ?? $"https://{ProductInfo.FeedUri.Authority}/downloads/BelleVioIndependent-Setup-{version}.exe"}}",
            "bytes": 4096,
            "sha256": "{{new string('a', 64)}}"
          }
        }
        """;

    static Task<AppRelease> Check(Feed feed) =>
        new ReleaseUpdater(new HttpClient(feed) { Timeout = TimeSpan.FromMinutes(10) }).CheckAsync(CancellationToken.None);

    [Fact]
    public async Task ANewerReleaseOnTheFeedIsFoundAndOfferedAsNewer()
    {
        var feed = new Feed(Release());

        var release = await Check(feed);

        Assert.True(ReleaseUpdater.IsNewer(release));
        Assert.Equal(("1.2.0", 4096L), (release.Version, release.Installer.Bytes));
        var request = Assert.Single(feed.Requests);
        Assert.Equal((HttpMethod.Get, ProductInfo.FeedUri), (request.Method, request.RequestUri));
        Assert.Equal("application/json", Assert.Single(request.Headers.Accept).MediaType);
        Assert.False(ReleaseUpdater.IsNewer(await Check(new Feed(Release(ProductInfo.VersionText)))));
    }

    [Fact]
    public async Task ForeignOrMisnamedInstallersRepeatedFieldsOversizedHtmlAndNoncanonicalFeedsAreRefused()
    {
        var host = ProductInfo.FeedUri.Authority;
        (Feed Feed, string Reason)[] faults =
        [
            (new(Release(url: "https://mirror.example/downloads/BelleVioIndependent-Setup-1.2.0.exe")), "точное имя версии"),
            (new(Release(url: $"https://{host}/downloads/BelleVioIndependent-Setup-1.1.0.exe")), "точное имя версии"),
            (new(Release(url: $"http://{host}/downloads/BelleVioIndependent-Setup-1.2.0.exe")), "точное имя версии"),
            (new(Release(extra: "\n\"channel\": \"stable\",")), "повторные JSON-поля"),
            (new(Release(extra: new string(' ', ReleaseUpdater.MaximumFeedBytes))), "превышает 64 КиБ"),
            (new(Release(version: "1.02.0")), "каноническая версия"),
            (new(Release(), "text/html"), "HTML-страница"),
        ];
        foreach (var (feed, reason) in faults)
            Assert.Contains(reason, (await Assert.ThrowsAsync<InvalidDataException>(() => Check(feed))).Message);
    }

    [Fact]
    public async Task AnEndedCaptureFightIsWrittenToHistoryAndReadsBackAfterCompletion()
    {
        var decoded = CombatPcap.Read(Wire.Pcap(Path.Combine(Folder, "fight.pcap"), Wire.Fight()));
        var fight = Assert.Single(decoded.Fights!);
        var history = Path.Combine(Folder, "history");
        // The app's first capture passes its still empty carry-over state.
        var writer = new BackgroundArchiveWriter(history);

        Assert.True(writer.Enqueue(fight));
        var state = await writer.CompleteAsync();

        Assert.Equal((1L, 0L, 0, 0), (state.Saved, state.Unretained, state.Pending, state.Unsaved.Count));
        Assert.Null(state.Failure);
        Assert.Empty(Directory.GetFiles(history, "pending-*.json"));
        var read = Assert.Single(CombatArchive.Enumerate(history));
        Assert.Equal((fight.Damage, fight.Dps, fight.Elapsed), (read.Damage, read.Dps, read.Elapsed));
        Assert.Equal(fight.Participants.Select(p => (p.Name, p.Damage)), read.Participants.Select(p => (p.Name, p.Damage)));
        Assert.Throws<InvalidOperationException>(() => writer.Enqueue(fight));
    }

    [Fact]
    public void AStudyMarkedOnceAndFinishedKeepsTheMarkTheOutcomeAndTheRecordingDigest()
    {
        var captures = Path.Combine(Folder, "captures");
        var study = CaptureStudy.Start(captures, "EU", "1.4.2", "\\Device\\NPF_{TEST}");
        // CapturePump writes the raw traffic to the study's recording path while the capture runs.
        Wire.Pcap(study.RecordingPath, Wire.Fight());
        var view = CombatPcap.Read(study.RecordingPath).Combat;

        var mark = study.Mark("  Босс начал каст  ", 5400, "Осколок", 2);
        study.Complete("finished", new TransportStatus(6, 512, 1, 0, "ok", study.RecordingPath, Combat: view));
        study.Complete("failed", new TransportStatus(0, 0, 0, 0, "late", ""), "ignored");

        Assert.Equal(Path.Combine(captures, Path.GetFileName(study.DirectoryPath)), study.DirectoryPath);
        Assert.Equal(["session.json", "traffic.pcap"], Directory.GetFiles(study.DirectoryPath).Select(Path.GetFileName).Order());
        using var manifest = JsonDocument.Parse(File.ReadAllText(study.ManifestPath));
        var root = manifest.RootElement;
        Assert.Equal(("finished", "EU", "1.4.2"), (root.GetProperty("outcome").GetString(), root.GetProperty("region").GetString(), root.GetProperty("clientVersion").GetString()));
        Assert.Equal(JsonValueKind.String, root.GetProperty("completedUtc").ValueKind);
        Assert.Equal(JsonValueKind.Null, root.GetProperty("error").ValueKind);
        var bytes = File.ReadAllBytes(study.RecordingPath);
        Assert.Equal(bytes.Length, root.GetProperty("recordingBytes").GetInt64());
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), root.GetProperty("recordingSha256").GetString());
        var saved = Assert.Single(root.GetProperty("marks").EnumerateArray());
        Assert.Equal(("Босс начал каст", 5400L, "Осколок", 2L), (saved.GetProperty("label").GetString(), saved.GetProperty("observedDamage").GetInt64(),
            saved.GetProperty("observedItem").GetString(), saved.GetProperty("observedQuantity").GetInt64()));
        Assert.Equal(mark.ElapsedSeconds, saved.GetProperty("elapsedSeconds").GetDouble());
        Assert.Throws<InvalidOperationException>(() => study.Mark("после конца"));
    }
}
