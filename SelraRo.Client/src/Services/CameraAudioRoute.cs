using System;

namespace SelraRo.Client.Services;

/// <summary>The only identities accepted by Main for the camera that owns the audio session.</summary>
public static class CameraAudioRoute
{
    public static string? Resolve(int cameraId, bool enabled, bool archive, int archiveVersion, bool playing, int direction, double speed, bool waitingForRecord)
    {
        if (!enabled)
            return null;
        if (!archive)
            return $"live:{cameraId}:main";
        return playing && direction > 0 && Math.Abs(speed - 1.0) < 0.01 && !waitingForRecord
            ? $"archive:{cameraId}:{archiveVersion}"
            : null;
    }
}
