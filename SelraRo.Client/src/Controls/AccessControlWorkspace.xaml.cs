/*
 * Runs the access-journal workspace in one of two modes fixed at construction: a live mode that
 * fetches data page by page through an injected journal client, and a demo mode that filters a
 * fixed in-memory tree and event list. In live mode, ActivateJournalAsync picks a source and
 * ChangeSourceAsync loads the root of the address tree. Tree expansion, search, premise and person
 * selection then each issue a "children", "search", "premise", "person" or "events" request
 * through QueryAsync. Three cancellation sources order this work: the journal lifetime covers one
 * source, the selection lifetime keeps only the latest card load, and the event-query lifetime
 * keeps only the latest event listing. Selecting a resident or door sets _personId or _doorId, and
 * RefreshEvents reloads the event list from those two fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using SelraRo.Client.Services;
using SelraRo.Contracts;

namespace SelraRo.Client.Controls;

public partial class AccessControlWorkspace : UserControl
{
    /// <summary>
    /// Set only by ActivateJournalAsync; QueryAsync refuses to run while it is null.
    /// </summary>
    private IAccessJournalClient? _journal;
    private long _sourceId;
    /// <summary>
    /// Opaque paging token returned by the previous events response; it is sent together with
    /// _eventPage on the next "more" request.
    /// </summary>
    private string? _eventCursor;
    /// <summary>
    /// The last events request sent, reused for "more" so later pages keep the filters of the first
    /// page even if the date or type controls have changed since.
    /// </summary>
    private AccessJournalRequest? _eventRequest;
    private int _searchPage;
    private int _eventPage;
    /// <summary>
    /// Bumped by every new search and by ShowAddresses; a search response whose captured generation
    /// no longer matches is dropped.
    /// </summary>
    private int _searchGeneration;
    /// <summary>
    /// Suppresses JournalSources_Changed while ActivateJournalAsync fills the combo box, so the
    /// source is loaded once, by the explicit call.
    /// </summary>
    private bool _initializingSources;
    private bool _eventsLoading;
    /// <summary>
    /// Count of QueryAsync calls in flight; the busy dot is hidden only when it returns to zero, so
    /// overlapping requests keep it visible.
    /// </summary>
    private int _journalPending;
    private readonly bool _demo;
    private string? _personId;
    private string? _doorId;
    /// <summary>
    /// Owns everything tied to the current source; replaced in ChangeSourceAsync, and the other two
    /// sources are linked to it.
    /// </summary>
    private CancellationTokenSource _journalLifetime = new();
    /// <summary>
    /// Replaced on every fresh event load, cancelling the previous listing so a slow response
    /// cannot overwrite a newer one.
    /// </summary>
    private CancellationTokenSource _eventQueryLifetime = new();
    /// <summary>
    /// Replaced by NewSelectionToken so only the most recent person, premise or building card load
    /// applies its result.
    /// </summary>
    private CancellationTokenSource _selectionLifetime = new();
    private readonly ObservableCollection<Address> _roots = [];
    private readonly ObservableCollection<SearchResult> _peopleResults = [];
    private readonly ObservableCollection<AccessEvent> _liveEvents = [];
    /// <summary>
    /// Maps each "show more" placeholder node to the next page it loads. Reference equality keeps
    /// placeholders distinct even when records built from equal values would compare equal.
    /// </summary>
    private readonly Dictionary<Address, NodePage> _moreNodes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Tree nodes whose children were already requested, so expanding them again does not reload;
    /// removed on failure to allow a retry.
    /// </summary>
    private readonly HashSet<Address> _loadedNodes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Event ids already listed, used to skip duplicates that a following page may repeat.
    /// </summary>
    private readonly HashSet<string> _eventIds = new(StringComparer.Ordinal);
    private string _activeSearch = "";
    /// <summary>
    /// Demo events only; live events go into _liveEvents.
    /// </summary>
    private readonly List<AccessEvent> _events = [];

    /// <summary>
    /// Live-mode setup: binds the tree to the lazily filled roots and hooks item expansion at the
    /// tree level, because TreeViewItem.Expanded bubbles from every nested item.
    /// </summary>
    private void InitializeJournalControls()
    {
        AddressTree.ItemsSource = _roots;
        AddressTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(Tree_Expanded));
        // Unloading cancels all pending journal work so late responses do not touch a detached
        // control.
        Unloaded += (_, _) => DeactivateJournal();
    }

    /// <summary>
    /// Cancels every pending query. Sources are not recreated here, so tokens later linked to the
    /// cancelled journal lifetime start out cancelled until ChangeSourceAsync replaces it.
    /// </summary>
    public void DeactivateJournal()
    {
        _journalLifetime.Cancel();
        _eventQueryLifetime.Cancel();
        _selectionLifetime.Cancel();
        EventsLoading.Visibility = JournalBusy.Visibility = Visibility.Collapsed;
        _eventsLoading = false;
    }

    /// <summary>
    /// Entry point for live mode; ignored in demo mode. Offers only sources whose Driver equals a
    /// fixed value, preselects the one matching select or else the first, and then loads it.
    /// </summary>
    public async Task ActivateJournalAsync(
        IAccessJournalClient client,
        IReadOnlyList<AccessControlDeviceDescriptor> sources,
        long? select = null)
    {
        if (_demo) return;
        _journal = client;
        _initializingSources = true;
        JournalSources.ItemsSource = sources
            .Where(s => s.Driver == "gallalio_access").ToArray();
        // With no matching or available source, SelectedItem becomes null and ChangeSourceAsync
        // reports that no source is available.
        JournalSources.SelectedItem = JournalSources.Items.Cast<AccessControlDeviceDescriptor>()
            .FirstOrDefault(s => s.Id == select) ?? JournalSources.Items.Cast<AccessControlDeviceDescriptor>()
            .FirstOrDefault();
        _initializingSources = false;
        await ChangeSourceAsync();
    }

    private async void JournalSources_Changed(
        object sender,
        SelectionChangedEventArgs e)
    {
        // The flag and demo checks keep programmatic filling and demo mode from triggering a
        // reload.
        if (!_initializingSources && !_demo) await ChangeSourceAsync();
    }

    /// <summary>
    /// Resets all per-source state before loading the new source's root nodes, so nodes, search
    /// results and events from the old source never mix with the new one.
    /// </summary>
    private async Task ChangeSourceAsync()
    {
        DeactivateJournal();
        _journalLifetime.Cancel();
        _journalLifetime.Dispose();
        // A fresh lifetime is needed because the old one is cancelled for good; requests of the
        // new source use this one.
        _journalLifetime = new CancellationTokenSource();
        _loadedNodes.Clear();
        _moreNodes.Clear();
        _roots.Clear();
        _peopleResults.Clear();
        _liveEvents.Clear();
        ClearSelection();
        AddressTree.ItemsSource = _roots;
        // A missing selection maps to 0, which the check below and QueryAsync both treat as "no
        // source".
        _sourceId = (JournalSources.SelectedItem as AccessControlDeviceDescriptor)?.Id ?? 0;
        // Until the root response supplies event types, the filter offers only the "all types"
        // entry, whose empty id sends no Type filter.
        EventTypes.ItemsSource = new[] { new AccessJournalEventType("", "Все типы событий") };
        EventTypes.SelectedIndex = 0;
        SearchMore.Visibility = EventsMore.Visibility = Visibility.Collapsed;
        if (_sourceId <= 0)
        {
            JournalStatus.Text = "Нет доступного источника GallaLio. Проверьте право СКУД и версию сервера.";
            return;
        }
        SourceBadge.Text = "GALLALIO · ЧЕРЕЗ ВЛАДЕЛЬЦА";
        JournalStatus.Text = "Загрузка адресов…";
        // Page 0 of the "root" kind with no parent id fills _roots; no Parent is passed, so a
        // failure here adds no retry node.
        await LoadNodesAsync(new NodePage(_roots, "root", null, 0));
    }

    /// <summary>
    /// Single path for all journal requests: it checks that a client and source exist, then
    /// forwards with the current source id while keeping the busy counter balanced even when the
    /// call throws.
    /// </summary>
    private async Task<AccessJournalResponse> QueryAsync(
        AccessJournalRequest request,
        CancellationToken token)
    {
        if (_journal is null || _sourceId <= 0)
            throw new InvalidOperationException("Источник СКУД не выбран.");
        _journalPending++;
        JournalBusy.Visibility = Visibility.Visible;
        try
        {
            return await _journal.QueryAccessJournalAsync(_sourceId, request, token);
        }
        finally
        {
            _journalPending--;
            if (_journalPending == 0) JournalBusy.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Lazy loading on expand. Only nodes with an external id and a container kind load children,
    /// and HashSet.Add returning false stops a second load of the same node.
    /// </summary>
    private async void Tree_Expanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not TreeViewItem {
            DataContext: Address
            {
                ExternalId: not null,
                Kind: "street" or "building" or "entrance" or "staff" or "organization"
            } address
        } || !_loadedNodes.Add(address)) return;
        // Removes the "loading" placeholder child that was added only so the expander arrow
        // appears.
        address.Nodes.Clear();
        await LoadNodesAsync(
            new NodePage(address.Nodes, address.Kind, address.ExternalId, 0, null, address));
    }

    /// <summary>
    /// Requests one page of up to 50 children for the node described by page and appends them to
    /// page.Nodes; a "more" placeholder is added when the server reports further pages.
    /// </summary>
    private async Task LoadNodesAsync(NodePage page)
    {
        var token = _journalLifetime.Token;
        try
        {
            var response = await QueryAsync(new AccessJournalRequest(
                "children", ParentKind: page.ParentKind, ParentId: page.ParentId,
                Page: page.Page, Limit: AccessJournalValidation.MaxLimit), token);
            token.ThrowIfCancellationRequested();
            // Event types come only with the root response; they replace the filter list, keeping
            // the empty-id "all types" entry first.
            if (page.ParentKind == "root" && response.EventTypes is { } types)
            {
                EventTypes.ItemsSource = new[] { new AccessJournalEventType("", "Все типы событий") }
                    .Concat(types).ToArray();
                EventTypes.SelectedIndex = 0;
            }
            // The old placeholder is removed only after a successful response, so on failure it
            // stays in place and can be selected again.
            if (page.More is { })
            {
                page.Nodes.Remove(page.More);
                _moreNodes.Remove(page.More);
            }
            foreach (var item in response.Addresses)
            {
                // Kinds that have their own icon keep the kind string as the symbol; Address.Icon
                // maps both forms to glyphs, and unknown kinds get the premise symbol.
                var symbol = item.Kind is "staff" or "organization" or "person" or "entrance"
                    ? item.Kind
                    : item.Kind == "parking" ? "P"
                    : item.Kind == "building" ? "▦"
                    : item.Kind == "street" ? "⌖" : "▤";
                var node = new Address(item.Name, symbol,
                    item.FullAddress, [], [], [], item.Id, item.Kind);
                // A dummy child makes the node expandable; Tree_Expanded clears it before loading
                // the real children.
                if (item.HasChildren)
                    node.Nodes.Add(new Address("Загрузка…", "", "", [], [], []));
                page.Nodes.Add(node);
            }
            if (response.HasMore)
            {
                var more = new Address("Показать ещё…", "", "", [], [], []);
                // Example: after page 0 of a building, the placeholder maps to the same request
                // with Page 1 and itself as More, so the next load removes it before appending.
                _moreNodes[more] = page with { Page = page.Page + 1, More = more };
                page.Nodes.Add(more);
            }
            JournalStatus.Text = "Данные GallaLio. Адреса загружаются по мере раскрытия; полный список людей не запрашивается.";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            JournalStatus.Text = exception.Message;
            // For a failed expansion the parent is forgotten so expanding it again retries; an
            // empty list gets an error node so the user sees why nothing appeared.
            if (page.Parent is { } parent)
            {
                _loadedNodes.Remove(parent);
                if (page.Nodes.Count == 0)
                    page.Nodes.Add(new Address("Ошибка · раскройте повторно", "", "", [], [], []));
            }
        }
    }

    private async void SearchMore_Click(object sender, RoutedEventArgs e) =>
        await SearchLiveAsync(more: true);

    /// <summary>
    /// Runs a new people search, or with more set, fetches the next page of the last query. Results
    /// are deduplicated by person id and stale responses are dropped by generation.
    /// </summary>
    private async Task SearchLiveAsync(bool more)
    {
        // "More" must reuse the stored query, because the text box may have been edited since the
        // first page.
        var query = more ? _activeSearch : SearchBox.Text.Trim();
        var generation = ++_searchGeneration;
        if (!more)
        {
            _searchPage = 0;
            _activeSearch = query;
            _peopleResults.Clear();
        }
        SearchResults.ItemsSource = _peopleResults;
        SearchResults.Visibility = Visibility.Visible;
        AddressTree.Visibility = Visibility.Collapsed;
        SearchMore.Visibility = Visibility.Collapsed;
        DirectoryHint.Text = "";
        NavigationTitle.Text = "Результаты поиска";
        // Queries shorter than two characters send no request but still show the emptied result
        // list with a hint.
        if (query.Length < 2)
        {
            NavigationHint.Text = "Введите не менее двух символов";
            return;
        }
        var token = _journalLifetime.Token;
        try
        {
            NavigationHint.Text = "Поиск…";
            var response = await QueryAsync(
                new AccessJournalRequest("search", Query: query,
                    Page: _searchPage, Limit: AccessJournalValidation.MaxLimit), token);
            token.ThrowIfCancellationRequested();
            // A newer search or a return to the address tree has bumped the generation, so this
            // response no longer belongs on screen.
            if (generation != _searchGeneration) return;
            foreach (var person in response.People)
                if (_peopleResults.All(p => p.Person.Id != person.Id))
                    _peopleResults.Add(ToResult(person, response.Doors));
            // The page advances only after a successful response, so a failed "more" retries the
            // same page.
            _searchPage++;
            SearchMore.Visibility = response.HasMore ? Visibility.Visible : Visibility.Collapsed;
            NavigationHint.Text = "Найдено людей: " + _peopleResults.Count +
                (response.HasMore ? " · есть ещё" : "");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { NavigationHint.Text = exception.Message; }
    }

    private static Resident ToResident(AccessJournalPerson person) =>
        new(person.Id, person.Name, person.Role, person.Phone, person.Keys,
            person.Organizations);

    /// <summary>
    /// Builds a search result from a person and the response's doors. Each premise becomes an
    /// Address with this person as its only resident; a door without PremiseIds is attached to
    /// every premise of its building, otherwise only to the premises it lists.
    /// </summary>
    private static SearchResult ToResult(
        AccessJournalPerson person, IReadOnlyList<AccessJournalDoor> doors) =>
        new(ToResident(person), person.Premises.Select(p => new Address(
            p.Name, p.Kind == "parking" ? "P" : "▤",
            p.FullAddress, [ToResident(person)],
            doors.Where(d => d.PremiseIds is null
                ? d.BuildingId == p.BuildingId
                : d.PremiseIds.Contains(p.Id))
                .Select(d => new Door(d.Id, d.Name)).ToArray(), [], p.Id, p.Kind)).ToArray());

    /// <summary>
    /// Cancels the previous card load and returns a token linked to the journal lifetime, so a
    /// source change or unload also cancels the new load.
    /// </summary>
    private CancellationToken NewSelectionToken()
    {
        _selectionLifetime.Cancel();
        _selectionLifetime.Dispose();
        _selectionLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            _journalLifetime.Token);
        return _selectionLifetime.Token;
    }

    /// <summary>
    /// Loads a building's or entrance's doors through a "children" request on that node and shows
    /// the node with those doors; its residents list stays as the node carries it.
    /// </summary>
    private async Task OpenLiveBuildingAsync(Address address)
    {
        var token = NewSelectionToken();
        try
        {
            var response = await QueryAsync(new AccessJournalRequest(
                "children",
                ParentKind: address.Kind == "entrance" ? "entrance" : "building",
                ParentId: address.ExternalId, Limit: AccessJournalValidation.MaxLimit), token);
            token.ThrowIfCancellationRequested();
            // A copy is shown, so the tree node itself keeps its original Doors.
            SelectAddress(address with
            {
                Doors = response.Doors.Select(d => new Door(d.Id, d.Name)).ToArray()
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            JournalStatus.Text = exception.Message;
        }
    }

    /// <summary>
    /// Loads a person card by id; only the entry whose id matches exactly is used, even when the
    /// response returns other people.
    /// </summary>
    private async Task OpenLivePersonAsync(string id)
    {
        var token = NewSelectionToken();
        try
        {
            var response = await QueryAsync(new AccessJournalRequest("person", Object: id, Limit: AccessJournalValidation.MaxLimit), token);
            token.ThrowIfCancellationRequested();
            var person = response.People.FirstOrDefault(p => p.Id == id);
            if (person is null) { JournalStatus.Text = "Человек не найден."; return; }
            SelectResidentResult(ToResult(person, response.Doors));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { JournalStatus.Text = exception.Message; }
    }

    /// <summary>
    /// Loads a premise's residents and doors. When personId is given, that resident is selected and
    /// their events are shown, as after a click on a premise under a search result.
    /// </summary>
    private async Task OpenLivePremiseAsync(Address address, string? personId)
    {
        if (address.ExternalId is null) return;
        var token = NewSelectionToken();
        try
        {
            var response = await QueryAsync(new AccessJournalRequest(
                "premise", Object: address.ExternalId, Limit: AccessJournalValidation.MaxLimit), token);
            token.ThrowIfCancellationRequested();
            SelectAddress(address with
            {
                Residents = response.People.Select(ToResident).ToArray(),
                Doors = response.Doors.Select(d => new Door(d.Id, d.Name)).ToArray()
            });
            // Setting SelectedItem raises Resident_Selected, which already loads the person's
            // events; the check below then finds _personId set and avoids a second load.
            if (personId is not null &&
                ResidentsList.Items.Cast<Resident>().FirstOrDefault(p => p.Id == personId)
                    is { } person)
            {
                ResidentsList.SelectedItem = person;
                if (_personId != person.Id || _doorId is not null)
                    ShowResidentEvents(person);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { JournalStatus.Text = exception.Message; }
    }

    /// <summary>
    /// Opens an event coming from outside the journal: it must belong to the active source, the
    /// date filter is narrowed to the event's local day, and then either the person card or the
    /// door's events are loaded.
    /// </summary>
    public async Task OpenJournalEventAsync(ArchiveEventDescriptor item)
    {
        if (item.AccessControlDeviceId != _sourceId)
        {
            JournalStatus.Text = "Источник события не выбран.";
            return;
        }
        var day = item.TimestampUtc.ToLocalTime().Date;
        FromDate.SelectedDate = ToDate.SelectedDate = day;
        // Without a person, only the door is set; the middle panel keeps whatever it showed
        // before.
        if (!string.IsNullOrWhiteSpace(item.PersonId))
            await OpenLivePersonAsync(item.PersonId);
        else
        {
            _personId = null;
            _doorId = item.DoorExternalId;
            EventContext.Text = item.DoorName;
            EventScope.Text = "Все доступные события двери";
            await LoadLiveEventsAsync(more: false);
        }
    }

    private async void EventsMore_Click(object? sender, RoutedEventArgs e) =>
        await LoadLiveEventsAsync(more: true);

    /// <summary>
    /// Loads events for the current person or door. A fresh load cancels any running listing and
    /// restarts paging; "more" appends the next page of the stored request and is ignored while a
    /// load runs.
    /// </summary>
    private async Task LoadLiveEventsAsync(bool more)
    {
        if (more && _eventsLoading) return;
        if (!more)
        {
            _eventQueryLifetime.Cancel();
            _eventQueryLifetime.Dispose();
            _eventQueryLifetime = CancellationTokenSource.CreateLinkedTokenSource(
                _journalLifetime.Token);
            _eventPage = 0;
            _eventCursor = null;
            _eventIds.Clear();
            _liveEvents.Clear();
            EventsList.ItemsSource = _liveEvents;
            _eventsLoading = false;
            EventsLoading.Visibility = Visibility.Collapsed;
        }
        var token = _eventQueryLifetime.Token;
        EventsMore.Visibility = Visibility.Collapsed;
        // Nothing is selected, so no request is sent and the list stays empty with a prompt.
        if (_personId is null && _doorId is null)
        {
            EventsEmpty.Text = "Выберите человека или дверь";
            EventsEmpty.Visibility = Visibility.Visible;
            return;
        }
        // Dates are taken as local midnight and converted to UTC; To is the midnight after the end
        // day, so From = To = one day gives a 24-hour window. An empty type id sends no Type
        // filter.
        var request = more && _eventRequest is not null
            ? _eventRequest with { Page = _eventPage, Cursor = _eventCursor }
            : new AccessJournalRequest("events", PersonId: _personId, DoorId: _doorId,
                From: FromDate.SelectedDate is { } from
                    ? new DateTimeOffset(from.Date).ToUniversalTime() : null,
                To: ToDate.SelectedDate is { } to
                    ? new DateTimeOffset(to.Date.AddDays(1)).ToUniversalTime() : null,
                Page: _eventPage, Limit: AccessJournalValidation.MaxLimit, Cursor: _eventCursor,
                Type: (EventTypes.SelectedItem as AccessJournalEventType)?.Id is { Length: > 0 } id
                    ? id : null);
        // The spinner appears only for an empty list; while appending, the existing rows stay
        // visible.
        _eventsLoading = true;
        EventsEmpty.Visibility = Visibility.Collapsed;
        EventsLoading.Visibility = _liveEvents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            // Validation runs inside try, so a rejected request is shown as an error like a failed
            // query.
            AccessJournalValidation.Validate(request);
            JournalStatus.Text = "Загрузка событий…";
            // Stored before the await, so "more" continues the last request that was sent.
            _eventRequest = request;
            var response = await QueryAsync(request, token);
            token.ThrowIfCancellationRequested();
            foreach (var item in response.Events)
            {
                // Only the first camera id is kept, and only when it is positive; otherwise the
                // event has no video link.
                if (_eventIds.Add(item.Id))
                    _liveEvents.Add(new AccessEvent(
                        item.TimestampUtc.ToLocalTime(), item.PersonId ?? "",
                        item.DoorId, item.PersonName, item.DoorName,
                        item.Title, item.CameraIds?.FirstOrDefault() is > 0 and var camera
                            ? camera : null, item.KeyNumber, item.Type));
            }
            _eventPage++;
            // Both the page number and the cursor advance, and both go into the next "more"
            // request.
            _eventCursor = response.NextCursor;
            EventsMore.Visibility = response.HasMore ? Visibility.Visible : Visibility.Collapsed;
            EventsEmpty.Text = "В выбранном периоде событий нет";
            EventsEmpty.Visibility = _liveEvents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            JournalStatus.Text = "Загружено событий: " + _liveEvents.Count +
                (response.HasMore ? " · доступна следующая страница" : "") + (response.Complete ? "" : " · источник сообщил неполный ответ");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // A cancelled request has been replaced, so its error must not overwrite the newer
            // listing's state.
            if (!token.IsCancellationRequested)
            {
                JournalStatus.Text = exception.Message;
                EventsEmpty.Text = exception.Message;
                EventsEmpty.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // The newer load owns the loading flag and spinner, so a cancelled request leaves them
            // alone.
            if (!token.IsCancellationRequested)
            {
                _eventsLoading = false;
                EventsLoading.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// The demo address tree; stays empty in live mode.
    /// </summary>
    public IReadOnlyList<Address> Addresses { get; } = [];
    public event Action? CloseRequested;
    public event Action<VideoRequest>? VideoRequested;

    /// <summary>
    /// Parameterless constructor, as XAML needs; it starts in live mode.
    /// </summary>
    public AccessControlWorkspace() : this(false)
    {
    }

    /// <summary>
    /// The demo flag cannot change later. Live mode only wires lazy loading and defaults both dates
    /// to today; demo mode hides source and type selection and builds a fixed tree of one street,
    /// two buildings and their premises, plus 60 events.
    /// </summary>
    public AccessControlWorkspace(bool demo)
    {
        InitializeComponent();
        _demo = demo;
        if (!demo)
        {
            Addresses = [];
            FromDate.SelectedDate = ToDate.SelectedDate = DateTime.Today;
            InitializeJournalControls();
            return;
        }
        SourceBadge.Text = "МАКЕТ · ДЕМОНСТРАЦИОННЫЕ ДАННЫЕ";
        EventTypeFilter.Visibility = JournalSources.Visibility = Visibility.Collapsed;
        JournalStatus.Text = "Демонстрационные данные · API не подключён";
        var ann = new Resident("demo-person-1", "Анна Сергеевна Примерова",
            "Собственник", "+7 (000) 000-00-01", ["DEMO-1001", "DEMO-2001"]); var ivan = new Resident("demo-person-2", "Иван Петрович Примеров",
            "Собственник", "+7 (000) 000-00-02", ["DEMO-1002", "DEMO-2002"]); var mariya = new Resident("demo-person-3", "Мария Андреевна Тестова",
            "Резидент", "+7 (000) 000-00-03", ["DEMO-1003"]);
        var doors = new[] { new Door("demo-door-1", "Подъезд 1 · вход"),
            new Door("demo-door-2", "Калитка во двор"), new Door("demo-door-3", "Паркинг · въезд") };
        // Names starting with the parking prefix get the parking symbol; every premise shares the
        // same three doors.
        Address Flat(string name, Resident[] residents, string house = "12") =>
            new(name, name.StartsWith("Машино") ? "P" : "▤",
                "ул. Примерная, " + house + " · " + name, residents, doors, []);
        var flats = new[] { Flat("Квартира 24", [ann, ivan]), Flat("Квартира 25", [mariya]),
            Flat("Машиноместо 18", [ann]) };
        Addresses = [
            new("ул. Примерная", "⌖", "ул. Примерная", [], [], [
                new("Дом 12", "▦", "ул. Примерная, 12", [], doors, flats),
                new("Дом 14", "▦", "ул. Примерная, 14", [], doors, [Flat("Квартира 7", [ivan], "14")])
            ])
        ];
        AddressTree.ItemsSource = Addresses;
        FromDate.SelectedDate = ToDate.SelectedDate = DateTime.Today;
        var residents = new[] { ann, ivan, mariya };
        // Events run from 08:00 today in 13-minute steps, so index 59 lands at 20:47. Residents
        // rotate every event and doors every two events; even indices are entries, odd ones exits,
        // and index 7 is a denial. Example: index 7 gives the second resident at the first door at
        // 09:31 using that resident's second key.
        for (var index = 0; index < 60; index++)
        {
            var person = residents[index % residents.Length];
            var door = doors[(index / 2) % doors.Length];
            _events.Add(new(
                DateTime.Today.AddHours(8).AddMinutes(index * 13),
                person.Id, door.Id, person.Name, door.Name,
                index == 7 ? "Доступ запрещён" : index % 2 == 0 ? "Вход разрешён" : "Выход разрешён",
                KeyNumber: person.Keys[index % person.Keys.Count]));
        }
    }

    /// <summary>
    /// An explicit grant or denial wins; only when granted is null does the administrator flag
    /// decide.
    /// </summary>
    public static bool CanOpen(bool administrator, bool? granted) =>
        granted ?? administrator;

    /// <summary>
    /// Returns the panels to their empty state without touching source, events cache or paging
    /// state.
    /// </summary>
    public void ClearSelection()
    {
        SearchBox.Clear();
        SearchResults.ItemsSource = null;
        // Assigning null first forces the tree to rebuild its items even when the same collection
        // is assigned again.
        AddressTree.ItemsSource = null;
        AddressTree.ItemsSource = _demo ? Addresses : _roots;
        ResidentsList.ItemsSource = DoorsList.ItemsSource = null;
        ResidentsTitle.Text = "Владельцы и резиденты";
        DoorsHint.Text = "Выберите дом или помещение";
        ContextSectionTitle.Text = "ПОМЕЩЕНИЕ";
        PersonPremisesPanel.Visibility = Visibility.Collapsed;
        PersonPremises.ItemsSource = null;
        PremiseTitle.Text = "Выберите помещение";
        PremiseAddress.Text = "Квартиры и машиноместа — в дереве адресов слева";
        _personId = _doorId = null;
        EventsList.ItemsSource = null;
        EventContext.Text = "Выберите человека или дверь";
        EventsEmpty.Text = "Здесь будет история проходов";
        EventsEmpty.Visibility = Visibility.Visible;
        ShowAddresses();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    /// <summary>
    /// Returns false when the event has no positive camera id; otherwise raises VideoRequested with
    /// the event time converted to UTC.
    /// </summary>
    public bool RequestVideo(AccessEvent item, bool inModal = false)
    {
        if (!item.CanOpenVideo)
            return false;
        VideoRequested?.Invoke(new VideoRequest(item.CameraId!.Value, item.At.ToUniversalTime(), inModal));
        return true;
    }

    private void EventVideo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AccessEvent item })
            RequestVideo(item);
        // Marks the click handled so it does not bubble further up the event row.
        e.Handled = true;
    }

    private void EventModalVideo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AccessEvent item })
            RequestVideo(item, true);
        e.Handled = true;
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // SearchHint is declared after SearchBox in the markup, so it can still be null when
        // TextChanged fires during InitializeComponent.
        if (SearchHint is not null)
            SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        Search();
        e.Handled = true;
    }

    private void Search_Click(object sender, RoutedEventArgs e) => Search();

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchResults.ItemsSource = null;
        ShowAddresses();
    }

    private void ShowAddresses()
    {
        _searchGeneration++;
        SearchMore.Visibility = Visibility.Collapsed;
        DirectoryHint.Text = "Полный список жителей не загружается. Только поиск и выбранное помещение.";
        AddressTree.Visibility = Visibility.Visible;
        SearchResults.Visibility = Visibility.Collapsed;
        NavigationTitle.Text = "Адреса";
        NavigationHint.Text = "Улица → дом → помещение";
    }

    public IReadOnlyList<SearchResult> FindDemoResidents(string query) =>
        FindResidentMatches(Addresses, query);

    /// <summary>
    /// Demo search over an address tree. It trims the query and needs at least two characters; each
    /// person is matched once by name, by key, or by phone digits when the query holds two or more
    /// digits, and at most 20 results are returned.
    /// </summary>
    public static IReadOnlyList<SearchResult> FindResidentMatches(
        IEnumerable<Address> addresses,
        string query)
    {
        query = query.Trim();
        if (query.Length < 2)
            return [];
        // Example: "00-02" gives "0002", which matches a phone whose digits are "70000000002" but
        // not "70000000001".
        var digits = new string([.. query.Where(char.IsDigit)]);
        // Resident–address pairs are grouped by person id, so one person found in several premises
        // gives one result; premises are deduplicated by full address, ignoring case.
        return Flatten(addresses)
            .SelectMany(address => address.Residents.Select(person => (person, address)))
            .GroupBy(link => link.person.Id, StringComparer.Ordinal)
            .Select(group => new SearchResult(
                group.First().person,
                group.Select(link => link.address)
                    .DistinctBy(address => address.FullAddress, StringComparer.OrdinalIgnoreCase)
                    .ToArray()))
            .Where(r => r.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || r.Person.Keys.Any(key =>
                    key.Contains(query, StringComparison.OrdinalIgnoreCase))
                || digits.Length >= 2
                    && new string([.. r.Person.Phone.Where(char.IsDigit)]).Contains(digits))
            .Take(20)
            .ToArray();
    }

    /// <summary>
    /// Depth-first walk over Children, the arrays given at construction, so it sees the demo tree
    /// but not nodes added later to Nodes.
    /// </summary>
    private static IEnumerable<Address> Flatten(IEnumerable<Address> nodes) =>
        nodes.SelectMany(a => new[] { a }.Concat(Flatten(a.Children)));

    /// <summary>
    /// Demo search runs synchronously on the in-memory tree; live search is started without
    /// awaiting, and its errors are shown in the hint.
    /// </summary>
    private void Search()
    {
        if (_demo)
        {
            var results = FindDemoResidents(SearchBox.Text);
            AddressTree.Visibility = Visibility.Collapsed;
            SearchResults.Visibility = Visibility.Visible;
            SearchResults.ItemsSource = results;
            NavigationTitle.Text = "Результаты поиска";
            NavigationHint.Text = SearchBox.Text.Trim().Length < 2
                ? "Введите не менее двух символов"
                : results.Count == 0 ? "Ничего не найдено в демонстрационных данных"
                : $"Найдено: {results.Count} · демонстрационные данные";
            return;
        }
        _ = SearchLiveAsync(more: false);
    }

    /// <summary>
    /// Selecting a result opens the person: directly from the result in demo mode, or by loading
    /// the full person card in live mode.
    /// </summary>
    private void SearchResult_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResults.SelectedItem is not SearchResult result)
            return;
        if (_demo)
            SelectResidentResult(result);
        else
            _ = OpenLivePersonAsync(result.Person.Id);
    }
    /// <summary>
    /// Shows a person card: the person as the only resident, their premises, and the distinct doors
    /// of those premises. Selecting the person then loads their events.
    /// </summary>
    public void SelectResidentResult(SearchResult result)
    {
        // Cleared first so that the selection below always counts as a change and loads events.
        _personId = _doorId = null;
        ContextSectionTitle.Text = "ЧЕЛОВЕК";
        PremiseTitle.Text = "Карточка человека";
        PremiseAddress.Text = "Организации, связанные помещения и история проходов";
        ResidentsTitle.Text = "Человек";
        ResidentsList.ItemsSource = new[] { result.Person };
        PersonPremises.ItemsSource = result.Premises;
        PersonPremisesPanel.Visibility = Visibility.Visible;
        DoorsList.ItemsSource = result.Premises.SelectMany(p => p.Doors)
            .DistinctBy(door => door.Id)
            .ToArray();
        DoorsHint.Text = "Точки прохода связанных домов";
        // Replacing ItemsSource clears the selection, so this assignment raises Resident_Selected
        // and loads the events; the check below only acts if that did not happen.
        ResidentsList.SelectedItem = result.Person;
        if (_personId != result.Person.Id || _doorId is not null)
            ShowResidentEvents(result.Person);
    }

    /// <summary>
    /// Buttons inside a search result have their own DataContext, so the visual parents are walked
    /// up to the element carrying the SearchResult; when none is found, the list's selected item is
    /// used.
    /// </summary>
    private SearchResult? ResultFor(DependencyObject source)
    {
        for (DependencyObject? current = source; current is not null;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            if (current is FrameworkElement { DataContext: SearchResult result })
                return result;
        return SearchResults.SelectedItem as SearchResult;
    }

    private void SearchPerson_Click(object sender, RoutedEventArgs e)
    {
        if (sender is DependencyObject source && ResultFor(source) is { } result)
        {
            SearchResults.SelectedItem = result;
            if (_demo)
                SelectResidentResult(result);
            else
                _ = OpenLivePersonAsync(result.Person.Id);
        }
        e.Handled = true;
    }

    /// <summary>
    /// A click on a premise under a search result: live mode loads the premise and preselects this
    /// person; demo mode shows the premise directly and selects the person if they live there.
    /// </summary>
    private void SearchPremise_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Address address }
            && ResultFor((DependencyObject)sender) is { } result)
        {
            if (!_demo)
            {
                _ = OpenLivePremiseAsync(address, result.Person.Id);
                e.Handled = true;
                return;
            }
            SearchResults.SelectedItem = result;
            SelectAddress(address);
            ResidentsList.SelectedItem = address.Residents
                .FirstOrDefault(person => person.Id == result.Person.Id);
            // Selecting the resident already loads their events through Resident_Selected; this
            // call covers the case where the person was not found among the premise's residents.
            if (_personId != result.Person.Id || _doorId is not null)
                ShowResidentEvents(result.Person);
        }
        e.Handled = true;
    }

    private void Address_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not Address address)
            return;
        // Demo nodes carry their data and are shown as is. Live nodes are routed by what they are:
        // a "more" placeholder loads the next page, a person opens a card, premises load
        // residents, and buildings or entrances load their doors; other kinds do nothing.
        if (_demo)
            SelectAddress(address);
        else if (_moreNodes.TryGetValue(address, out var page))
            _ = LoadNodesAsync(page);
        else if (address.Kind == "person"
            && address.ExternalId is { } personExternalId)
            _ = OpenLivePersonAsync(personExternalId);
        else if (address.Kind is "premise" or "parking" or "storage")
            _ = OpenLivePremiseAsync(address, null);
        else if (address.Kind is "building" or "entrance")
            _ = OpenLiveBuildingAsync(address);
    }

    /// <summary>
    /// Shows a node's residents and doors and clears the person and door choice, so the event list
    /// returns to its prompt until a resident or door is picked.
    /// </summary>
    public void SelectAddress(Address address)
    {
        _personId = _doorId = null;
        ContextSectionTitle.Text = address.Kind == "entrance" ? "ПОДЪЕЗД" : "ПОМЕЩЕНИЕ";
        PersonPremisesPanel.Visibility = Visibility.Collapsed;
        PersonPremises.ItemsSource = null;
        PremiseTitle.Text = address.Name;
        PremiseAddress.Text = address.FullAddress;
        ResidentsTitle.Text = $"Владельцы и резиденты · {address.Residents.Length}";
        ResidentsList.ItemsSource = address.Residents;
        DoorsList.ItemsSource = address.Doors;
        DoorsHint.Text = address.Doors.Length == 0
            ? "Выберите дом или помещение"
            : "Точки прохода выбранного дома";
        EventContext.Text = "Выберите человека или дверь";
        EventScope.Text =
            "Выбор владельца — его события. Выбор двери — все события этой двери.";
        RefreshEvents();
    }

    private void Resident_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (ResidentsList.SelectedItem is not Resident resident)
            return;
        ShowResidentEvents(resident);
    }

    /// <summary>
    /// Switches the event scope to one person across all doors. Clearing the door selection raises
    /// Door_Selected with nothing selected, which returns at once.
    /// </summary>
    private void ShowResidentEvents(Resident resident)
    {
        DoorsList.SelectedItem = null;
        _personId = resident.Id;
        _doorId = null;
        EventContext.Text = resident.Name;
        EventScope.Text = "События человека · все точки прохода";
        RefreshEvents();
    }

    /// <summary>
    /// Switches the event scope to one door for all people; clearing the resident selection has the
    /// same no-op effect on Resident_Selected.
    /// </summary>
    private void Door_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (DoorsList.SelectedItem is not Door door)
            return;
        ResidentsList.SelectedItem = null;
        _doorId = door.Id;
        _personId = null;
        EventContext.Text = door.Name;
        EventScope.Text = "События двери · все резиденты";
        RefreshEvents();
    }

    /// <summary>
    /// The date inputs are committed first so the refresh reads their current SelectedDate.
    /// </summary>
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        FromDate.CommitText();
        ToDate.CommitText();
        RefreshEvents();
    }

    /// <summary>
    /// Scrolls the details panel itself so the wheel is not taken by the inner list boxes. With the
    /// usual 3 lines and a 120 delta, it moves 3 × 16 = 48 pixels; a negative setting scrolls one
    /// viewport per notch, and zero disables the handling.
    /// </summary>
    private void PersonDetails_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer || viewer.ScrollableHeight <= 0
            || SystemParameters.WheelScrollLines == 0)
            return;
        var delta = SystemParameters.WheelScrollLines < 0
            ? Math.Sign(e.Delta) * viewer.ViewportHeight
            : e.Delta / 120d * SystemParameters.WheelScrollLines * 16;
        viewer.ScrollToVerticalOffset(viewer.VerticalOffset - delta);
        e.Handled = true;
    }

    /// <summary>
    /// Live mode reloads from the server. Demo mode filters the cached events in memory by person
    /// or door and by inclusive local dates, newest first.
    /// </summary>
    private void RefreshEvents()
    {
        if (!_demo)
        {
            _ = LoadLiveEventsAsync(more: false);
            return;
        }
        var from = FromDate.SelectedDate?.Date;
        var to = ToDate.SelectedDate?.Date;
        // A missing date or From after To makes the period invalid, and the list is then emptied
        // with a date-range hint.
        var invalidPeriod = from is not { } periodFrom || to is not { } periodTo || periodFrom > periodTo;
        var filtered = !invalidPeriod && (_personId is not null || _doorId is not null)
            ? _events.Where(item =>
                (_personId is null || item.PersonId == _personId) &&
                (_doorId is null || item.DoorId == _doorId) &&
                item.At.Date >= from &&
                item.At.Date <= to)
                .OrderByDescending(item => item.At)
                .ToArray()
            : [];
        EventsList.ItemsSource = filtered;
        EventsEmpty.Text = invalidPeriod ? "Проверьте диапазон дат"
            : _personId is null && _doorId is null ? "Выберите человека или дверь"
            : "В выбранном периоде событий нет";
        EventsEmpty.Visibility = filtered.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Describes one page of children: the collection that receives them, the parent's kind and id,
    /// the page index, the placeholder to remove, and the tree node to reset when the load fails.
    /// </summary>
    private sealed record NodePage(
        ObservableCollection<Address> Nodes, string ParentKind, string? ParentId,
        int Page, Address? More = null, Address? Parent = null);

    /// <summary>
    /// A person as shown in the residents list; Keys feed the key badges.
    /// </summary>
    public sealed record Resident(string Id, string Name, string Role,
        string Phone, IReadOnlyList<string> Keys,
        IReadOnlyList<AccessJournalOrganization>? Organizations = null)
    {
        /// <summary>
        /// One line per organization, with " · Position" added only when a position is present.
        /// </summary>
        public string OrganizationsLabel => string.Join("\n",
            (Organizations ?? []).Select(o =>
                string.IsNullOrWhiteSpace(o.Position)
                    ? o.Name : o.Name + " · " + o.Position));
    }
    public sealed record Door(string Id, string Name);
    /// <summary>
    /// A tree node used in both modes. Demo nodes carry their children in Children; live nodes
    /// start empty and are filled through Nodes. Symbol holds either a display symbol or a kind
    /// string, and Icon maps both.
    /// </summary>
    public sealed record Address(
        string Name,
        string Symbol,
        string FullAddress,
        Resident[] Residents,
        Door[] Doors,
        Address[] Children,
        string? ExternalId = null,
        string? Kind = null)
    {
        /// <summary>
        /// Nodes starts as a copy of Children; lazy loading adds and removes items here only.
        /// </summary>
        public ObservableCollection<Address> Nodes { get; } = new(Children);
        /// <summary>
        /// Only nodes with neither an external id nor a kind, such as the demo tree, open expanded.
        /// </summary>
        public bool InitiallyExpanded => ExternalId is null && Kind is null;
        public string Icon => Symbol switch
        {
            "P" => "P",
            "▤" => "\uE8A5",
            "▦" => "\uE80F",
            "entrance" => "\uE80B",
            "staff" => "\uE716",
            "organization" => "\uE821",
            "person" => "\uE77B",
            _ => "\uE8B7"
        };
        /// <summary>
        /// The parking letter is plain text; every other icon is a glyph from the icon font.
        /// </summary>
        public string IconFont => Symbol == "P"
            ? "Segoe UI"
            : "Segoe MDL2 Assets";
    }
    /// <summary>
    /// A person with the premises linked to them; Name and PropertyCount are bound by the result
    /// template.
    /// </summary>
    public sealed record SearchResult(Resident Person, IReadOnlyList<Address> Premises)
    {
        public string Name => Person.Name;
        public string PropertyCount => $"Помещения: {Premises.Count}";
    }
    /// <summary>
    /// Raised for the host; AtUtc is the event time in UTC, and InModal chooses the modal viewer
    /// over the grid.
    /// </summary>
    public sealed record VideoRequest(int CameraId, DateTimeOffset AtUtc, bool InModal = false);
    /// <summary>
    /// One event row. At is already local time, so the time and date columns show local values, and
    /// CameraId is set only when a positive camera link exists.
    /// </summary>
    public sealed record AccessEvent(
        DateTimeOffset At,
        string PersonId,
        string DoorId,
        string Person,
        string Door,
        string Action,
        int? CameraId = null,
        string? KeyNumber = null,
        string? EventType = null)
    {
        public string Time => At.ToString("HH:mm:ss");
        public string Date => At.ToString("dd.MM.yyyy");
        public string Timestamp => At.ToString("dd.MM HH:mm:ss");
        public string FullTimestamp => At.ToString("dd.MM.yyyy HH:mm:ss");
        public string KeyLabel => string.IsNullOrWhiteSpace(KeyNumber)
            ? "—"
            : KeyNumber;

        /// <summary>
        /// The three fixed action titles get short labels; any other title is shown unchanged.
        /// </summary>
        public string ShortAction => Action switch
        {
            "Доступ запрещён" => "Отказ",
            "Вход разрешён" => "Вход",
            "Выход разрешён" => "Выход",
            _ => Action
        };

        /// <summary>
        /// A known event type picks its color; without one, denials get the same color as "red" and
        /// everything else a default color.
        /// </summary>
        public string Color => EventType switch
        {
            "red" => "#EDA77F",
            "blue" => "#70C7ED",
            "orange" => "#E9B56C",
            "violet" => "#BCA0EB",
            "neutral" => "#A5B8C2",
            _ => Action == "Доступ запрещён" ? "#EDA77F" : "#7FD9B4"
        };

        /// <summary>
        /// Both video buttons are disabled when this is false, and RequestVideo relies on it to
        /// read CameraId.
        /// </summary>
        public bool CanOpenVideo => CameraId is > 0;

        public string VideoHint => CanOpenVideo
            ? "Просмотр в модальном окне"
            : "Нет доступной привязки к архиву камеры";

        public string GridVideoHint => CanOpenVideo
            ? "Открыть архив на сетке"
            : "Нет доступной привязки к архиву камеры";
    }
}
