/*
 * Plays a playlist of track strings, with volume control, pause, resume and stop. The service is
 * disposable.
 */
using System;
using System.Collections.Generic;

namespace Melsavio.Services;

public interface ICabinMusicService : IDisposable
{
    double Volume { get; set; }
    bool IsPlaying { get; }

    void Start(IReadOnlyList<string> playlist);
    void Pause();
    void Resume();
    void Stop();
}
