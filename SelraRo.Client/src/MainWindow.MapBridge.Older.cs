using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using SelraRo.Contracts;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelraRo.Client;

public partial class MainWindow
{
    private async Task PushMapCamerasAsync()
    {
        if (!_mapInitialized || MapWebView.CoreWebView2 == null) return;
        var cameras = _viewModel.Cameras
            .Where(camera => camera.Descriptor.MapPlacement != null)
            .Select(camera =>
            {
                var placement = camera.Descriptor.MapPlacement!;
                return new
                {
                    cameraId = camera.Id,
                    name = camera.Name,
                    placement.Longitude,
                    placement.Latitude,
                    placement.MinZoom,
                    placement.BearingDegrees,
                    placement.FieldOfViewDegrees,
                    placement.RangeMeters,
                    placement.MapId,
                    placement.ClipToPolygons,
                    placement.ClipToLines,
                    hasPtz = camera.HasPtz,
                    isForpost = string.Equals(camera.Descriptor.Vendor, "forpost", StringComparison.OrdinalIgnoreCase)
                };
            })
            .ToArray();
        var doors = _viewModel.Cameras
            .SelectMany(camera => camera.Doors.Select(door => new { camera, door }))
            .Where(item => item.door.MapPlacement != null && !(item.door.Driver?.Contains("sigur", StringComparison.OrdinalIgnoreCase) ?? false))
            .GroupBy(item => item.door.Id)
            .Select(group => group.First())
            .Select(item => new
            {
                entityType = "door",
                doorId = item.door.Id,
                pointId = (long?)null,
                accessControlDeviceId = (long?)null,
                externalId = (string?)null,
                ownerNodeId = item.camera.Descriptor.OwnerNodeId,
                item.door.Name,
                item.door.Driver,
                mode = item.door.State,
                item.door.PhysicalState,
                Longitude = item.door.MapPlacement!.Longitude,
                Latitude = item.door.MapPlacement!.Latitude,
                MapId = item.door.MapPlacement!.MapId,
                IconScale = item.door.MapPlacement!.IconScale
            })
            .ToArray();
        var accessControlDoors = _accessControlDevices.SelectMany(device => device.Points
            .Where(point => point.MapPlacement != null)
            .Select(point =>
            {
                _accessControlStates.TryGetValue(point.Id, out var state);
                return new
                {
                    entityType = "accessPoint",
                    doorId = (long?)null,
                    pointId = (long?)point.Id,
                    accessControlDeviceId = (long?)device.Id,
                    point.ExternalId,
                    ownerNodeId = device.OwnerNodeId,
                    point.Name,
                    driver = device.Driver,
                    mode = state?.Mode ?? point.Mode,
                    physicalState = state?.PhysicalState ?? point.PhysicalState,
                    Longitude = point.MapPlacement!.Longitude,
                    Latitude = point.MapPlacement!.Latitude,
                    MapId = point.MapPlacement!.MapId,
                    IconScale = point.MapPlacement!.IconScale
                };
            }));
        var allDoors = doors.Cast<object>().Concat(accessControlDoors.Cast<object>()).ToArray();
        try
        {
            var json = JsonSerializer.Serialize(cameras, FlightProtocol.Json);
            var hasForpost = _viewModel.Cameras.Any(camera => string.Equals(camera.Descriptor.Vendor, "forpost", StringComparison.OrdinalIgnoreCase));
            await MapWebView.ExecuteScriptAsync($"window.flightMapSetCameras?.({json}, {{hasForpost: {(hasForpost ? "true" : "false")}}});");
            var doorsJson = JsonSerializer.Serialize(allDoors, FlightProtocol.Json);
            await MapWebView.ExecuteScriptAsync($"window.flightMapSetDoors?.({doorsJson});");
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("map-cameras", exception.ToString());
        }
    }

    private async Task PushMapConfigurationAsync(bool acquirePackages = false)
    {
        if (!_mapInitialized || MapWebView.CoreWebView2 == null) return;
        await _mapConfigurationPushGate.WaitAsync(_lifetime.Token);
        try
        {
            var configuration = _mapConfiguration;
            var schemes = configuration.Schemes;
            var failed = 0;
            if (!acquirePackages)
                foreach (var item in schemes.Where(item => !string.IsNullOrWhiteSpace(item.AssetVersion) && !_readyMapAssets.ContainsKey(item.Id)))
                {
                    var cached = await _connection.FindLatestCachedMapPackageAsync(item.Id, _lifetime.Token);
                    if (cached is { } result && string.Equals(result.Version, item.AssetVersion, StringComparison.Ordinal))
                        _readyMapAssets[item.Id] = (result.Version, $"https://flightmap-data.local/{item.Id}/{Uri.EscapeDataString(result.Version)}");
                }
            if (acquirePackages) await Task.WhenAll(schemes.Where(item => !string.IsNullOrWhiteSpace(item.AssetVersion)).Select(async item =>
            {
                try
                {
                    await _connection.EnsureMapPackageAsync(item, _lifetime.Token);
                    _readyMapAssets[item.Id] = (item.AssetVersion, $"https://flightmap-data.local/{item.Id}/{Uri.EscapeDataString(item.AssetVersion)}");
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    ClientDiagnostics.Write("map-package", $"map={item.Id} version={item.AssetVersion} {ex.Message}");
                    if (_readyMapAssets.ContainsKey(item.Id)) return;
                    var cached = await _connection.FindLatestCachedMapPackageAsync(item.Id, _lifetime.Token);
                    if (cached is not null)
                        _readyMapAssets[item.Id] = (cached.Value.Version, $"https://flightmap-data.local/{item.Id}/{Uri.EscapeDataString(cached.Value.Version)}");
                }
            }));
            // Учитываем только готовые пакеты с совпавшей версией.
            var json = JsonSerializer.Serialize(new
            {
                schemes = schemes.Select(item =>
                {
                    _readyMapAssets.TryGetValue(item.Id, out var ready);
                    var available = !string.IsNullOrWhiteSpace(item.AssetVersion)
                        && string.Equals(ready.Version, item.AssetVersion, StringComparison.Ordinal);
                    return new
                    {
                        item.Id,
                        item.Name,
                        item.IsRoot,
                        item.SortOrder,
                        item.DoorMinZoom,
                        AssetVersion = available ? ready.Version : string.Empty,
                        assetBase = !available || string.IsNullOrWhiteSpace(ready.Url) ? "https://flightmap.local" : ready.Url
                    };
                }),
                portals = configuration.Portals,
                labels = configuration.Labels
            }, FlightProtocol.Json);
            await MapWebView.ExecuteScriptAsync($"window.flightMapSetConfiguration?.({json});");
            if (failed > 0) ScheduleMapPackageRetry();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) { ClientDiagnostics.Write("map-push", exception.ToString()); }
        finally { _mapConfigurationPushGate.Release(); }
    }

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
                await Dispatcher.InvokeAsync(() => ScheduleMapPackagePrefetch(forceRetry: true),
                    DispatcherPriority.Background);
            }
            catch (OperationCanceledException) { Interlocked.Exchange(ref _mapPackageRetryScheduled, 0); }
        });
    }

    private void MapWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            if (!document.RootElement.TryGetProperty("type", out var type)) return;
            if (type.ValueEquals("mapReady"))
            {
                Dispatcher.BeginInvoke(() => PushMapReadyPayloadAsync(), DispatcherPriority.Loaded);
            }
            else if (type.ValueEquals("mapDiagnostic"))
            {
                ClientDiagnostics.Write("map-render", document.RootElement.GetRawText());
            }
            else if (type.ValueEquals("cameraPreviewDismiss"))
            {
                _mapCameraPreviewLifetime?.Cancel();
            }
            else if (type.ValueEquals("cameraPreviewRequest")
                     && document.RootElement.TryGetProperty("cameraId", out var previewCameraId)
                     && previewCameraId.TryGetInt32(out var requestedPreviewCameraId))
            {
                Dispatcher.BeginInvoke(() => LoadMapCameraPreviewAsync(requestedPreviewCameraId), DispatcherPriority.Background);
            }
            else if (type.ValueEquals("doorCommand") && document.RootElement.TryGetProperty("doorId", out var doorId)
                     && doorId.TryGetInt64(out var requestedDoorId) && document.RootElement.TryGetProperty("command", out var command))
            {
                var action = command.GetString() ?? "open";
                Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        var state = await _connection.ControlDoorAsync(requestedDoorId, action, _lifetime.Token);
                        var json = JsonSerializer.Serialize(state.State, FlightProtocol.Json);
                        await MapWebView.ExecuteScriptAsync($"window.flightMapDoorState?.({requestedDoorId}, {json});");
                        // Опрос статуса не меняет строку состояния.
                        if (action != "status") _viewModel.FooterStatus = action == "open" ? "Дверь открыта для разового прохода" : "Режим точки доступа изменён";
                    }
                    catch (Exception exception) { _viewModel.FooterStatus = $"Дверь: {exception.Message}"; }
                });
            }
            else if (type.ValueEquals("accessPointCommand")
                     && document.RootElement.TryGetProperty("accessControlDeviceId", out var deviceId) && deviceId.TryGetInt64(out var requestedDeviceId)
                     && document.RootElement.TryGetProperty("pointId", out var pointId) && pointId.TryGetInt64(out var requestedPointId)
                     && document.RootElement.TryGetProperty("externalId", out var externalId)
                     && document.RootElement.TryGetProperty("command", out var accessCommand))
            {
                var requestedExternalId = externalId.GetString() ?? string.Empty;
                var action = accessCommand.GetString() ?? "open";
                Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        var state = await _connection.ControlAccessControlPointAsync(requestedDeviceId, requestedPointId, requestedExternalId, action, _lifetime.Token);
                        await ApplyAccessControlStateToMapAsync(state);
                    }
                    catch (Exception exception) { _viewModel.FooterStatus = $"СКУД: {exception.Message}"; }
                });
            }
            else if (type.ValueEquals("openCamera") && document.RootElement.TryGetProperty("cameraId", out var cameraId))
            {
                var requestedCameraId = cameraId.GetInt32();
                Dispatcher.BeginInvoke(async () => await OpenMapCamerasAsync(new[] { requestedCameraId }, false));
            }
            else if (type.ValueEquals("openCameras")
                     && document.RootElement.TryGetProperty("cameraIds", out var cameraIdElements)
                     && cameraIdElements.ValueKind == JsonValueKind.Array)
            {
                var requestedCameraIds = cameraIdElements.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out _))
                    .Select(item => item.GetInt32())
                    .Distinct()
                    .Take(64)
                    .ToArray();
                var fitLayout = type.ValueEquals("openCameras");
                Dispatcher.BeginInvoke(async () => await OpenMapCamerasAsync(requestedCameraIds, fitLayout));
            }
        }
        catch (Exception exception) { ClientDiagnostics.Write("map-message", exception.ToString()); }
    }

    private async Task PushMapReadyPayloadAsync()
    {
        try
        {
            await PushMapConfigurationAsync();
            await PushMapCamerasAsync();
            ScheduleMapPackageWarmup();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) { ClientDiagnostics.Write("map-ready", exception.ToString()); }
    }

    private void ScheduleMapPackageWarmup()
    {
        ScheduleMapPackagePrefetch();
    }

    private void ScheduleMapPackagePrefetch(bool forceRetry = false)
    {
        var schemes = _mapConfiguration.Schemes
            .Where(item => !string.IsNullOrWhiteSpace(item.AssetVersion))
            .OrderByDescending(item => item.IsRoot)
            .ThenBy(item => item.SortOrder)
            .ThenBy(item => item.Id)
            .ToArray();
        var published = schemes.ToDictionary(item => item.Id, item => item.AssetVersion, EqualityComparer<long>.Default);
        foreach (var ready in _readyMapAssets.ToArray())
            if (!published.TryGetValue(ready.Key, out var version) || !string.Equals(version, ready.Value.Version, StringComparison.Ordinal))
                _readyMapAssets.TryRemove(ready.Key, out _);
        if (schemes.Length == 0) return;
        // Версии пакетов входят в отпечаток: новая версия пакета запускает новую предзагрузку.
        var fingerprint = string.Join('|', schemes.Select(item => $"{item.Id}:{item.AssetVersion}:{item.AssetSha256}:{item.AssetBytes}"));
        lock (_mapPackagePrefetchSync)
        {
            if (string.Equals(_mapPackagePrefetchFingerprint, fingerprint, StringComparison.Ordinal)
                && _mapPackagePrefetchTask is not null)
            {
                if (!_mapPackagePrefetchTask.IsCompleted) return;
                if (!forceRetry && _mapPackagePrefetchFailures == 0) return;
            }
            try { _mapPackagePrefetchLifetime?.Cancel(); }
            catch (ObjectDisposedException) { }
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _mapPackagePrefetchLifetime = lifetime;
            _mapPackagePrefetchFingerprint = fingerprint;
            _mapPackagePrefetchFailures = 0;
            _mapPackagePrefetchTask = Task.Run(() => PrefetchMapPackagesAsync(schemes, lifetime.Token), lifetime.Token);
            _mapPackagePrefetchTask.ContinueWith(task =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    _mapPackagePrefetchFailures = task.Result;
                    if (task.Result > 0) ScheduleMapPackageRetry();
                }
                lifetime.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task<int> PrefetchMapPackagesAsync(IReadOnlyList<MapSchemeDescriptor> schemes,
        CancellationToken cancellationToken)
    {
        var failures = 0;
        // Первую схему загружаем и публикуем сразу, остальные — не более двух одновременно.
        if (!await PrefetchMapPackageAsync(schemes[0], cancellationToken)) { failures++; }
        else await PublishPrefetchedMapAssetsAsync(cancellationToken);
        var rest = schemes.Skip(1).ToArray();
        if (rest.Length == 0) return failures;
        using var concurrency = new SemaphoreSlim(2, 2);
        var results = await Task.WhenAll(rest.Select(async scheme =>
        {
            await concurrency.WaitAsync(cancellationToken);
            try { return await PrefetchMapPackageAsync(scheme, cancellationToken); }
            finally { concurrency.Release(); }
        }));
        failures += results.Count(success => !success);
        if (results.Any(success => success)) await PublishPrefetchedMapAssetsAsync(cancellationToken);
        return failures;
    }
}
