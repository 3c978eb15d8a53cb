/*
 * Live playback modes, running from Realtime through Balanced and Smoothness to Manual.
 */
using System.Text.Json.Nodes;

namespace SelraRo.Client.Services;

internal enum LivePlaybackMode { Realtime, Balanced, Smoothness, Manual }
