using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using SelraRo.ServerStandIn;
using Xunit;

namespace SelraRo.Tests;

public sealed class AccessJournalValidationTests
{
    [Fact]
    public void TheWorkspaceRequestsPassAndBrokenOnesAreRefusedWithTheirReason()
    {
        // Midnight today in local time, so the ranges below cover whole days.
        var today = new DateTimeOffset(DateTime.Today);
        AccessJournalValidation.Validate(new AccessJournalRequest("children", ParentKind: "root", Limit: 50));
        AccessJournalValidation.Validate(new AccessJournalRequest("events", DoorId: "d", From: today, To: today.AddDays(1)));
        // Each broken request must fail with its exact reason. The cases are: no person or door, a
        // reversed or open-ended range, a search shorter than two characters once spaces are left
        // out, a premise query without its object, and a building-level children query without its
        // section.
        foreach (var (request, reason) in new[]
        {
            (new AccessJournalRequest("events", From: today, To: today.AddDays(1)), "Выберите человека или дверь"),
            (new AccessJournalRequest("events", PersonId: "p", From: today.AddDays(1), To: today), "Проверьте диапазон дат"),
            (new AccessJournalRequest("events", PersonId: "p", From: today), "Проверьте диапазон дат"),
            (new AccessJournalRequest("search", Query: " a "), "Введите не менее двух символов"),
            (new AccessJournalRequest("premise"), "Не указан объект журнала."),
            (new AccessJournalRequest("children", ParentKind: "building"), "Не указан раздел адресов."),
        })
            Assert.Equal(reason, Assert.Throws<ArgumentException>(() => AccessJournalValidation.Validate(request)).Message);
        // A limit of 50 passes above, but 51 is refused, and a bare people query is refused too.
        Assert.Throws<ArgumentException>(() => AccessJournalValidation.Validate(new AccessJournalRequest("search", Query: "ab", Limit: 51)));
        Assert.Throws<ArgumentException>(() => AccessJournalValidation.Validate(new AccessJournalRequest("people")));
    }
}

/// <summary>The access journal and the hardware wall client against the server stand-in, logged in as the operator.</summary>
public sealed class WorkspaceServerTests : IAsyncLifetime
{
    /// <summary>
    /// The journal source every query here goes to; source 1 is refused for a children request.
    /// </summary>
    private const long JournalSource = 2;
    private WebApplication _server = null!;
    private ServerConnection _connection = null!;

    public async Task InitializeAsync()
    {
        _server = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        _connection = new ServerConnection("tests");
        await _connection.ConnectAsync(new UriBuilder(_server.Urls.First()) { Scheme = "ws", Path = "ws" }.Uri.ToString(),
            "operator", "operator", CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _connection.DisposeAsync();
        await _server.DisposeAsync();
    }

    private Task<AccessJournalResponse> QueryAsync(AccessJournalRequest request) =>
        _connection.QueryAccessJournalAsync(JournalSource, request, CancellationToken.None);

    [Fact]
    public async Task TheJournalListsADoorsPassesWithinThePeriodNewestFirstPageByPage()
    {
        var now = DateTimeOffset.UtcNow;
        // The period ends a minute ahead, so passes stamped up to now fall inside it.
        var day = new AccessJournalRequest("events", DoorId: "door-entrance-1", From: now.AddDays(-1), To: now.AddMinutes(1));
        var events = (await QueryAsync(day)).Events;
        Assert.Equal(["Анна Сергеевна Примерова", "Иван Петрович Примеров", "Мария Андреевна Тестова"], events.Select(item => item.PersonName));
        Assert.All(events, item => Assert.True(item.DoorId == "door-entrance-1" && item.CameraIds!.SequenceEqual([1])));
        // Page is zero-based. With three passes, limit 2 gives two passes and then one, with
        // HasMore only on the first page. The two pages joined equal the unpaged list.
        var first = await QueryAsync(day with { Limit = 2 });
        var second = await QueryAsync(day with { Limit = 2, Page = 1 });
        Assert.True(first.HasMore && !second.HasMore);
        Assert.Equal(events.Select(item => item.Id), first.Events.Concat(second.Events).Select(item => item.Id));
        Assert.Single((await QueryAsync(day with { Type = "exit" })).Events);
    }

    [Fact]
    public async Task ARefusedJournalRequestComesBackWithTheServersReason()
    {
        var now = DateTimeOffset.UtcNow;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            QueryAsync(new AccessJournalRequest("events", PersonId: "person-1", From: now, To: now.AddDays(-1))));
        Assert.Equal("Проверьте диапазон дат", error.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _connection.QueryAccessJournalAsync(1, new AccessJournalRequest("children", ParentKind: "root"), CancellationToken.None));
    }

    [Fact]
    public async Task AWallCommandChangesTheCellThatTheNextStateShows()
    {
        using var client = new HardwareWallClient(_connection);
        // The walls list is asked as the workspace asks it: the "walls" operation with no wall id.
        var wall = ((JsonArray)(await client.SendAsync(null, "walls", null, CancellationToken.None))!).Single()!;
        var id = wall["id"]!.GetValue<long>();
        await client.SendAsync(id, "assign", new { Composite = "1", Window = 0, Channel = 3, Quality = "main" }, CancellationToken.None);
        var state = await client.SendAsync(id, "state", null, CancellationToken.None);
        var source = state!["screens"]![0]!["windows"]![0]!["source"]!;
        // Quality was sent as main and comes back in the state as the profile Main.
        Assert.Equal((3, "Main"), (source["channel"]!.GetValue<int>(), source["profile"]!.ToString()));
    }
}
