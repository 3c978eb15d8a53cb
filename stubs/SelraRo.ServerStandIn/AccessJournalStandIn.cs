/*
 * Stand-in for the access-journal source behind the SelraRo server (the access-control device whose
 * driver the client's journal workspace offers): its address tree, people with their keys and
 * premises, doors, and passes, each pass seeded as minutes before the stand-in started. It answers
 * the control channel's "access_journal" request from that state, after the same checks the client
 * makes (AccessJournalValidation).
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SelraRo.Contracts;

namespace SelraRo.ServerStandIn;

public sealed record StandInJournalAddress(string Id, string? ParentId, string Kind, string Name, string FullAddress);

public sealed record StandInJournalPerson(string Id, string Name, string Phone, IReadOnlyList<string> Keys,
    IReadOnlyList<string> PremiseIds, string Role = "Резидент");

public sealed record StandInJournalPass(string PersonId, string DoorId, string EventTypeId, int MinutesAgo);

public sealed record StandInJournalSeed(long SourceId, IReadOnlyList<AccessJournalEventType> EventTypes,
    IReadOnlyList<StandInJournalAddress> Addresses, IReadOnlyList<StandInJournalPerson> People,
    IReadOnlyList<AccessJournalDoor> Doors, IReadOnlyList<StandInJournalPass> Passes);

public sealed class AccessJournalStandIn
{
    private readonly StandInJournalSeed _seed;
    private readonly AccessJournalEvent[] _events;

    public AccessJournalStandIn(StandInJournalSeed seed)
    {
        _seed = seed;
        var now = DateTimeOffset.UtcNow;
        _events = seed.Passes.Select((pass, index) =>
        {
            var person = _seed.People.First(item => item.Id == pass.PersonId);
            var door = _seed.Doors.First(item => item.Id == pass.DoorId);
            var type = _seed.EventTypes.First(item => item.Id == pass.EventTypeId);
            return new AccessJournalEvent($"pass-{index + 1}", now.AddMinutes(-pass.MinutesAgo), person.Id, person.Name,
                door.Id, door.Name, person.Keys.FirstOrDefault() ?? "", type.Name, type.Id, CameraIds: door.CameraIds,
                EventTypeId: type.Id);
        }).OrderByDescending(item => item.TimestampUtc).ToArray();
    }

    /// <summary>The answer of one request: the response's fields with the message type and its RequestId.</summary>
    public JsonObject Answer(StandInUser user, IncomingMessage message)
    {
        if (!user.CanUseAccessControl) throw new StandInError("forbidden", "Нет права на журнал СКУД.");
        if (message.AccessControlDeviceId != _seed.SourceId)
            throw new StandInError("device_not_found", $"Источник журнала {message.AccessControlDeviceId} не найден.");
        var request = message.Journal ?? throw new StandInError("invalid_request", "Нет запроса журнала.");
        try { AccessJournalValidation.Validate(request); }
        catch (ArgumentException error) { throw new StandInError("invalid_request", error.Message); }
        var response = request.Operation switch
        {
            "children" => Children(request),
            "search" => People(request, _seed.People.Where(person => Matches(person, request.Query!.Trim())).ToArray()),
            "person" => People(request, _seed.People.Where(person => person.Id == request.Object).ToArray()),
            "premise" => People(request, _seed.People.Where(person => person.PremiseIds.Contains(request.Object!)).ToArray(), [request.Object!]),
            _ => Events(request)
        };
        var answer = JsonSerializer.SerializeToNode(response, FlightProtocol.Json)!.AsObject();
        answer["type"] = "access_journal";
        answer["requestId"] = message.RequestId;
        return answer;
    }

    /// <summary>A page of a node's children; a building or entrance also lists its building's doors, the root the event types.</summary>
    private AccessJournalResponse Children(AccessJournalRequest request)
    {
        var parent = request.ParentKind == "root" ? null : request.ParentId;
        var (page, more) = Page(request, _seed.Addresses.Where(address => address.ParentId == parent).ToArray());
        var building = request.ParentKind is "building" or "entrance" ? BuildingOf(parent) : null;
        return new AccessJournalResponse([],
            page.Select(address => new AccessJournalAddress(address.Id, address.Kind, address.Name, address.FullAddress,
                _seed.Addresses.Any(child => child.ParentId == address.Id))).ToArray(),
            building is null ? [] : _seed.Doors.Where(door => door.BuildingId == building).ToArray(), [], more,
            EventTypes: request.ParentKind == "root" ? _seed.EventTypes : null);
    }

    /// <summary>A page of people with their premises, and the doors of those premises (or of the given ones).</summary>
    private AccessJournalResponse People(AccessJournalRequest request, StandInJournalPerson[] people, string[]? premises = null)
    {
        var (page, more) = Page(request, people);
        premises ??= page.SelectMany(person => person.PremiseIds).Distinct().ToArray();
        var doors = _seed.Doors.Where(door => premises.Any(premise =>
            door.PremiseIds?.Contains(premise) ?? door.BuildingId == BuildingOf(premise))).ToArray();
        return new AccessJournalResponse(page.Select(person => new AccessJournalPerson(person.Id, person.Name, person.Phone,
            person.Keys, person.PremiseIds.Select(Premise).ToArray(), person.Role)).ToArray(), [], doors, [], more);
    }

    /// <summary>The passes of the person or door within [From, To), newest first, of the chosen type if any.</summary>
    private AccessJournalResponse Events(AccessJournalRequest request)
    {
        var (page, more) = Page(request, _events.Where(item =>
            (request.PersonId is null || item.PersonId == request.PersonId) &&
            (request.DoorId is null || item.DoorId == request.DoorId) &&
            item.TimestampUtc >= request.From && item.TimestampUtc < request.To &&
            (request.Type is null || item.EventTypeId == request.Type)).ToArray());
        return new AccessJournalResponse([], [], [], page, more);
    }

    /// <summary>By name or key, or by phone when the query holds two digits or more.</summary>
    private static bool Matches(StandInJournalPerson person, string query)
    {
        var digits = new string([.. query.Where(char.IsDigit)]);
        return person.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
               person.Keys.Any(key => key.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
               digits.Length >= 2 && new string([.. person.Phone.Where(char.IsDigit)]).Contains(digits);
    }

    private static (T[] Page, bool More) Page<T>(AccessJournalRequest request, T[] items) =>
        (items.Skip(request.Page * request.Limit).Take(request.Limit).ToArray(), items.Length > (request.Page + 1) * request.Limit);

    private AccessJournalPremise Premise(string id)
    {
        var address = _seed.Addresses.First(item => item.Id == id);
        return new AccessJournalPremise(address.Id, address.Name, address.FullAddress, BuildingOf(id) ?? "", address.Kind);
    }

    /// <summary>The building an address lies in, itself included.</summary>
    private string? BuildingOf(string? id)
    {
        for (var address = _seed.Addresses.FirstOrDefault(item => item.Id == id); address is not null;
             address = _seed.Addresses.FirstOrDefault(item => item.Id == address.ParentId))
            if (address.Kind == "building") return address.Id;
        return null;
    }
}
