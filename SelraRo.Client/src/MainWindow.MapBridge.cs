/*
 * Keeps a WebView2-hosted map page in sync with the client by serializing cameras, doors, access
 * points and map schemes to JSON and calling optional window.flightMap* functions, and reacts to
 * the JSON messages the page posts back. _readyMapAssets maps a scheme id to the (version, base
 * URL) of a locally available map package. Prefetch, package acquisition and cache lookups fill
 * it, and the configuration push advertises a scheme's package only when that entry's version
 * matches the scheme's current AssetVersion. A "mapReady" message from the page triggers the
 * configuration push, then the camera push, then a package prefetch. Failed package fetches
 * schedule a single delayed retry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing until the map page is initialized. Cameras without a MapPlacement are left out
    /// of the payload, and isForpost compares the vendor case-insensitively.
    /// </summary>
    private async Task PushMapCamerasAsync()
    {
        if (!_mapInitialized || MapWebView.CoreWebView2 is null) return;
        var cameras = _viewModel.Cameras
            .Where(static camera => camera.Descriptor.MapPlacement is not null)
            .Select(static camera =>
            {
                var placement = camera.Descriptor.MapPlacement!;
                return new
                {
                    id = camera.Id,
                    name = camera.Name,
                    longitude = placement.Longitude,
                    latitude = placement.Latitude,
                    minZoom = placement.MinZoom,
                    bearing = placement.BearingDegrees,
                    fieldOfView = placement.FieldOfViewDegrees,
                    range = placement.RangeMeters,
                    mapId = placement.MapId,
                    clipPoly = placement.ClipToPolygons,
                    clipLines = placement.ClipToLines,
                    hasPtz = camera.HasPtz,
                    isForpost = string.Equals(camera.Descriptor.Vendor, "forpost", StringComparison.OrdinalIgnoreCase)
                };
            })
            .ToArray();
        // Doors are flattened across all cameras, so a door attached to several cameras appears
        // several times. The grouping keeps only its first occurrence, which means ownerNodeId
        // comes from the first camera that lists it. A door with a null Driver passes the Sigur
        // filter through the ?? false.
        var doorPlacements = _viewModel.Cameras
            .SelectMany(camera => camera.Doors.Select(door => new { camera, door }))
            .Where(item =>
                item.door.MapPlacement is not null &&
                // Sigur card-reader doors stay out of the interactive map.
                !(item.door.Driver?.Contains("sigur", StringComparison.OrdinalIgnoreCase) ?? false))
            .GroupBy(static item => item.door.Id)
            .Select(static group => group.First())
            .Select(static item => (object)new
            {
                // itemKind tells the page which shape it received. Door items fill id and state,
                // access-point items fill pointId, accessControlDeviceId, externalId and mode, and
                // each sends null for the other kind's ids.
                itemKind = "door",
                id = item.door.Id,
                pointId = (long?)null,
                accessControlDeviceId = (long?)null,
                externalId = (string?)null,
                ownerNodeId = item.camera.Descriptor.OwnerNodeId,
                name = item.door.Name,
                driver = item.door.Driver,
                state = item.door.State,
                physicalState = item.door.PhysicalState,
                longitude = item.door.MapPlacement!.Longitude,
                latitude = item.door.MapPlacement!.Latitude,
                mapId = item.door.MapPlacement!.MapId,
                iconScale = item.door.MapPlacement!.IconScale
            });
        var accessPointPlacements = _accessControlDevices.SelectMany(device => device.Points
            .Where(point => point.MapPlacement is not null)
            .Select(point =>
            {
                // A live state received earlier overrides the descriptor's mode and physical
                // state. When no state has arrived, state stays null and the descriptor values are
                // used.
                _accessControlStates.TryGetValue(point.Id, out var state);
                return (object)new
                {
                    itemKind = "accessPoint",
                    id = (long?)null,
                    pointId = (long?)point.Id,
                    accessControlDeviceId = (long?)device.Id,
                    externalId = point.ExternalId,
                    ownerNodeId = device.OwnerNodeId,
                    name = point.Name,
                    driver = device.Driver,
                    mode = state?.Mode ?? point.Mode,
                    physicalState = state?.PhysicalState ?? point.PhysicalState,
                    longitude = point.MapPlacement!.Longitude,
                    latitude = point.MapPlacement!.Latitude,
                    mapId = point.MapPlacement!.MapId,
                    iconScale = point.MapPlacement!.IconScale
                };
            }));
        // Doors and access points go to the page together in a single array through
        // flightMapSetDoors.
        var doors = doorPlacements.Concat(accessPointPlacements).ToArray();
        try
        {
            var camerasJson = JsonSerializer.Serialize(cameras, FlightProtocol.Json);
            // The flag is computed over every camera, including ones with no map placement, so it
            // can be true when no Forpost camera is drawn.
            bool hasForpostCameras = _viewModel.Cameras.Any(static camera =>
                string.Equals(camera.Descriptor.Vendor, "forpost", StringComparison.OrdinalIgnoreCase));
            // The ?.( call leaves the script as a no-op if the page has not defined the function.
            // bool.ToString gives "True", which is lowercased to a JavaScript literal, and the
            // doubled braces emit a literal object.
            await MapWebView.ExecuteScriptAsync(
                $"window.flightMapSetCameras?.({camerasJson}, {{hasForpost: {hasForpostCameras.ToString().ToLowerInvariant()}}});");
            var doorsJson = JsonSerializer.Serialize(doors, FlightProtocol.Json);
            await MapWebView.ExecuteScriptAsync($"window.flightMapSetDoors?.({doorsJson});");
        }
        catch (Exception exception)
        {
            // Serialization or script errors are only logged, so a failed push never propagates to
            // the caller.
            ClientDiagnostics.Write("map-cameras", exception.ToString());
        }
    }

    /// <summary>
    /// Pushes are serialized by _mapConfigurationPushGate. The wait sits outside the try so that
    /// the finally releases only a gate that was actually acquired. With acquirePackages the method
    /// downloads packages first; otherwise it consults the local cache only.
    /// </summary>
    private async Task PushMapConfigurationAsync(bool acquirePackages = false)
    {
        if (!_mapInitialized || MapWebView.CoreWebView2 is null) return;
        await _mapConfigurationPushGate.WaitAsync(_lifetime.Token);
        try
        {
            // Reading the field once keeps the whole push on one configuration even if
            // _mapConfiguration is replaced during an await.
            var configuration = _mapConfiguration;
            var schemes = configuration.Schemes;
            int failed = 0;
            // The cache-only path looks up schemes not yet marked ready and accepts a cached
            // package only if its version matches the scheme exactly.
            if (!acquirePackages)
            {
                foreach (var scheme in schemes.Where(item =>
                             !string.IsNullOrWhiteSpace(item.AssetVersion) &&
                             !_readyMapAssets.ContainsKey(item.Id)))
                {
                    var latest = await _connection.FindLatestCachedMapPackageAsync(scheme.Id, _lifetime.Token);
                    if (latest is not null && string.Equals(latest.Value.Version, scheme.AssetVersion, StringComparison.Ordinal))
                        _readyMapAssets[scheme.Id] = (
                            latest.Value.Version,
                            $"https://flightmap-data.local/{scheme.Id}/{Uri.EscapeDataString(latest.Value.Version)}");
                }
            }
            if (acquirePackages)
            {
                // Every versioned scheme is fetched in parallel. On failure an existing ready
                // entry is kept; otherwise the latest cached copy of any version is recorded. An
                // older copy recorded this way is still not advertised below, because the payload
                // requires an exact version match.
                await Task.WhenAll(schemes
                    .Where(static item => !string.IsNullOrWhiteSpace(item.AssetVersion))
                    .Select(async scheme =>
                    {
                        try
                        {
                            await _connection.EnsureMapPackageAsync(scheme, _lifetime.Token);
                            _readyMapAssets[scheme.Id] = (
                                scheme.AssetVersion,
                                $"https://flightmap-data.local/{scheme.Id}/{Uri.EscapeDataString(scheme.AssetVersion)}");
                        }
                        catch (Exception diagnosticException)
                        {
                            // The lambdas can run concurrently after their awaits, so the counter
                            // is incremented atomically.
                            Interlocked.Increment(ref failed);
                            ClientDiagnostics.Write(
                                "map-package",
                                $"map={scheme.Id} version={scheme.AssetVersion} {diagnosticException.Message}");
                            if (_readyMapAssets.ContainsKey(scheme.Id))
                                return;
                            var latest = await _connection.FindLatestCachedMapPackageAsync(scheme.Id, _lifetime.Token);
                            if (latest is not null)
                                _readyMapAssets[scheme.Id] = (
                                    latest.Value.Version,
                                    $"https://flightmap-data.local/{scheme.Id}/{Uri.EscapeDataString(latest.Value.Version)}");
                        }
                    }));
            }
            var json = JsonSerializer.Serialize(new
            {
                schemes = schemes.Select(item =>
                {
                    // For a missing key, ready is the default tuple with a null Version, which
                    // never equals a version string. Example: scheme version "3" with ready ("2",
                    // url) gives assetVersion "" and the fallback base URL.
                    _readyMapAssets.TryGetValue(item.Id, out var ready);
                    var usable = !string.IsNullOrWhiteSpace(item.AssetVersion) &&
                                 string.Equals(ready.Version, item.AssetVersion, StringComparison.Ordinal);
                    return new
                    {
                        id = item.Id,
                        name = item.Name,
                        isRoot = item.IsRoot,
                        sortOrder = item.SortOrder,
                        doorMinZoom = item.DoorMinZoom,
                        assetVersion = usable ? ready.Version : string.Empty,
                        baseUrl = usable && !string.IsNullOrWhiteSpace(ready.BaseUrl)
                            ? ready.BaseUrl
                            : "https://flightmap.local"
                    };
                }),
                portals = configuration.Portals,
                labels = configuration.Labels
            }, FlightProtocol.Json);
            await MapWebView.ExecuteScriptAsync($"window.flightMapSetConfiguration?.({json});");
            // A retry is scheduled only once the configuration script has been sent. An exception
            // before this point skips it.
            if (failed > 0) ScheduleMapPackageRetry();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("map-push", exception.ToString());
        }
        finally
        {
            _mapConfigurationPushGate.Release();
        }
    }

    /// <summary>
    /// _mapPackageRetryScheduled acts as a 0/1 flag, so at most one delayed retry is pending at a
    /// time. After 5 seconds the flag is cleared before the connection check, so later failures can
    /// schedule again even when this attempt is skipped for being offline. The retry runs a forced
    /// prefetch on the dispatcher at Background priority.
    /// </summary>
    private void ScheduleMapPackageRetry()
    {
        if (Interlocked.Exchange(ref _mapPackageRetryScheduled, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), _lifetime.Token);
                Interlocked.Exchange(ref _mapPackageRetryScheduled, 0);
                if (!_connection.IsConnected) return;
                await Dispatcher.InvokeAsync(() => ScheduleMapPackagePrefetch(true), DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // Clearing the flag on cancellation keeps retries possible if the lifetime token
                // is ever replaced.
                Interlocked.Exchange(ref _mapPackageRetryScheduled, 0);
            }
        });
    }

    /// <summary>
    /// Each recognised message type is handled in its own branch, which returns. Messages without a
    /// "type" property, and unrecognised types, fall through to the final return. Work that touches
    /// the UI or the connection is queued through the dispatcher, so this handler returns without
    /// waiting.
    /// </summary>
    private void MapWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            if (!document.RootElement.TryGetProperty("type", out var type)) return;
            if (type.ValueEquals("mapReady"))
            {
                // On mapReady the configuration, cameras and prefetch are pushed at Loaded
                // priority.
                Dispatcher.BeginInvoke(() => PushMapReadyPayloadAsync(), DispatcherPriority.Loaded);
                return;
            }
            if (type.ValueEquals("mapDiagnostic"))
            {
                ClientDiagnostics.Write("map-render", document.RootElement.GetRawText());
                return;
            }
            if (type.ValueEquals("cameraPreviewDismiss"))
            {
                // Cancels the preview currently loading, if any. A null lifetime is ignored.
                _mapCameraPreviewLifetime?.Cancel();
                return;
            }
            // A preview request whose cameraId is missing or not an Int32 falls through the
            // remaining checks and ends at the final return.
            if (type.ValueEquals("cameraPreviewRequest") &&
                document.RootElement.TryGetProperty("cameraId", out var previewCamera) &&
                previewCamera.TryGetInt32(out var previewCameraId))
            {
                Dispatcher.BeginInvoke(() => LoadMapCameraPreviewAsync(previewCameraId), DispatcherPriority.Background);
                return;
            }
            if (type.ValueEquals("doorCommand") &&
                document.RootElement.TryGetProperty("doorId", out var doorId) &&
                doorId.TryGetInt64(out var accessControlDoorId) &&
                document.RootElement.TryGetProperty("command", out var commandElement))
            {
                // A JSON null command defaults to "open". A non-string command throws inside
                // GetString and is logged by the outer catch.
                var command = commandElement.GetString() ?? "open";
                Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        var result = await _connection.ControlDoorAsync(accessControlDoorId, command, _lifetime.Token);
                        var stateJson = JsonSerializer.Serialize(result.State, FlightProtocol.Json);
                        await MapWebView.ExecuteScriptAsync(
                            $"window.flightMapDoorState?.({accessControlDoorId}, {stateJson});");
                        // A "status" query only refreshes the map. "open" shows the one-time-pass
                        // text, and any other command shows the mode-changed text.
                        if (command != "status")
                            _viewModel.FooterStatus = command == "open"
                                ? "Дверь открыта для разового прохода"
                                : "Режим точки доступа изменён";
                    }
                    catch (Exception exception)
                    {
                        _viewModel.FooterStatus = $"Дверь: {exception.Message}";
                    }
                });
                return;
            }
            // All six properties must be present, and both ids must be Int64, otherwise the
            // message falls through. A null externalId is sent as an empty string.
            if (type.ValueEquals("accessPointCommand") &&
                document.RootElement.TryGetProperty("accessControlDeviceId", out var accessControlDeviceId) &&
                accessControlDeviceId.TryGetInt64(out var accessControlDeviceIdValue) &&
                document.RootElement.TryGetProperty("pointId", out var pointId) &&
                pointId.TryGetInt64(out var accessControlPointIdValue) &&
                document.RootElement.TryGetProperty("externalId", out var externalId) &&
                document.RootElement.TryGetProperty("command", out var accessPointCommandElement))
            {
                var externalIdValue = externalId.GetString() ?? string.Empty;
                var command = accessPointCommandElement.GetString() ?? "open";
                Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        var state = await _connection.ControlAccessControlPointAsync(
                            accessControlDeviceIdValue,
                            accessControlPointIdValue,
                            externalIdValue,
                            command,
                            _lifetime.Token);
                        // The returned state is pushed to the map directly from the reply.
                        await ApplyAccessControlStateToMapAsync(state);
                    }
                    catch (Exception exception)
                    {
                        _viewModel.FooterStatus = $"СКУД: {exception.Message}";
                    }
                });
                return;
            }
            int[] cameraIds;
            if (type.ValueEquals("openCamera") &&
                document.RootElement.TryGetProperty("cameraId", out var cameraElement))
            {
                // GetInt32 throws for a non-integer cameraId, and the outer catch logs it.
                cameraIds = [cameraElement.GetInt32()];
            }
            else if (type.ValueEquals("openCameras") &&
                     document.RootElement.TryGetProperty("cameraIds", out var cameraIdsElement) &&
                     cameraIdsElement.ValueKind == JsonValueKind.Array)
            {
                // Non-integer entries are dropped, duplicates removed and at most 64 ids kept, in
                // their original order. Example: [3, "x", 3, 7] becomes [3, 7].
                cameraIds = cameraIdsElement.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out _))
                    .Select(item => item.GetInt32())
                    .Distinct()
                    .Take(64)
                    .ToArray();
            }
            else
            {
                return;
            }
            Dispatcher.BeginInvoke(async () => await OpenMapCamerasAsync(cameraIds));
        }
        catch (Exception exception)
        {
            // Malformed messages are logged here, so no exception escapes into the WebView2 event.
            ClientDiagnostics.Write("map-message", exception.ToString());
        }
    }

    /// <summary>
    /// Configuration is sent before cameras, and the package warmup starts after both. Cancellation
    /// during shutdown is swallowed silently.
    /// </summary>
    private async Task PushMapReadyPayloadAsync()
    {
        try
        {
            await PushMapConfigurationAsync();
            await PushMapCamerasAsync();
            ScheduleMapPackageWarmup();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("map-ready", exception.ToString());
        }
    }

    /// <summary>
    /// Warmup is an unforced prefetch.
    /// </summary>
    private void ScheduleMapPackageWarmup()
    {
        ScheduleMapPackagePrefetch();
    }

    /// <summary>
    /// Schemes are ordered with the root first (true sorts before false when descending), then by
    /// SortOrder and Id. PrefetchMapPackagesAsync relies on this order, because it treats element 0
    /// as the root.
    /// </summary>
    private void ScheduleMapPackagePrefetch(bool forceRetry = false)
    {
        var schemes = _mapConfiguration.Schemes
            .Where(static item => !string.IsNullOrWhiteSpace(item.AssetVersion))
            .OrderByDescending(static item => item.IsRoot)
            .ThenBy(static item => item.SortOrder)
            .ThenBy(static item => item.Id)
            .ToArray();
        var acceptedVersions = schemes.ToDictionary(item => item.Id, item => item.AssetVersion);
        // Ready entries for removed schemes, or for a different version, are dropped. Iterating a
        // ToArray snapshot lets entries be removed during the loop. This runs before the empty
        // check, so an empty configuration also clears every ready entry.
        foreach (var ready in _readyMapAssets.ToArray())
        {
            if (!acceptedVersions.TryGetValue(ready.Key, out var accepted) ||
                !string.Equals(accepted, ready.Value.Version, StringComparison.Ordinal))
                _readyMapAssets.TryRemove(ready.Key, out _);
        }
        if (schemes.Length == 0)
            return;
        // The fingerprint captures every field that affects a download, for example
        // "1:v2:abc:1024|4:v1:def:2048".
        var fingerprint = string.Join('|', schemes.Select(item =>
            $"{item.Id}:{item.AssetVersion}:{item.AssetSha256}:{item.AssetBytes}"));
        lock (_mapPackagePrefetchSync)
        {
            // The method returns early when the fingerprint is unchanged and a task exists, unless
            // that task has finished and either forceRetry is set or it reported failures. A
            // still-running task with the same fingerprint is never restarted, even when the
            // prefetch is forced.
            if (string.Equals(_mapPackagePrefetchFingerprint, fingerprint, StringComparison.Ordinal) &&
                _mapPackagePrefetchTask is not null &&
                !(_mapPackagePrefetchTask.IsCompleted && (forceRetry || _mapPackagePrefetchFailures != 0)))
                return;
            // The previous run is cancelled before a new linked lifetime replaces it.
            _mapPackagePrefetchLifetime?.Cancel();
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _mapPackagePrefetchLifetime = lifetime;
            _mapPackagePrefetchFingerprint = fingerprint;
            _mapPackagePrefetchFailures = 0;
            _mapPackagePrefetchTask = Task.Run(
                () => PrefetchMapPackagesAsync(schemes, lifetime.Token),
                lifetime.Token);
            // Only a successful run records its failure count and can trigger a retry. A cancelled
            // or faulted run leaves the counter at the 0 set above. The lifetime field is cleared
            // only if a newer run has not already replaced it, and this run's source is always
            // disposed.
            _mapPackagePrefetchTask.ContinueWith(task =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    _mapPackagePrefetchFailures = task.Result;
                    if (task.Result > 0)
                        ScheduleMapPackageRetry();
                }
                lock (_mapPackagePrefetchSync)
                {
                    if (ReferenceEquals(_mapPackagePrefetchLifetime, lifetime))
                        _mapPackagePrefetchLifetime = null;
                }
                lifetime.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// The caller guarantees a non-empty list. The root scheme is fetched alone and published as
    /// soon as it succeeds, before any other scheme starts. The rest run at most two at a time and
    /// are published together once if any succeeded. The return value is the total number of
    /// schemes that failed.
    /// </summary>
    private async Task<int> PrefetchMapPackagesAsync(
        IReadOnlyList<MapSchemeDescriptor> schemes,
        CancellationToken cancellationToken)
    {
        int failures = 0;
        var root = schemes[0];
        if (!await PrefetchMapPackageAsync(root, cancellationToken))
            failures++;
        else
            await PublishPrefetchedMapAssetsAsync(cancellationToken);

        var remaining = schemes.Skip(1).ToArray();
        if (remaining.Length == 0)
            return failures;
        // The using disposes the semaphore only after WhenAll below has finished with it.
        using var concurrency = new SemaphoreSlim(2, 2);
        var tasks = remaining.Select(async scheme =>
        {
            await concurrency.WaitAsync(cancellationToken);
            try
            {
                return await PrefetchMapPackageAsync(scheme, cancellationToken);
            }
            finally
            {
                concurrency.Release();
            }
        }).ToArray();
        var results = await Task.WhenAll(tasks);
        failures += results.Count(success => !success);
        if (results.Any(success => success))
            await PublishPrefetchedMapAssetsAsync(cancellationToken);
        return failures;
    }
}
