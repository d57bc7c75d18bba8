/*
 * Holds one uploaded music track and its playback flags for binding; the owner pushes state in
 * through SetPlaybackState, and the flag setters raise notices for ShowPreview and PlayPauseLabel.
 */
namespace Melsavio.ViewModels;

/// <summary>
/// One uploaded cabin-music track with its playback state.
/// </summary>
public class CabinMusicTrack : ViewModelBase
{
    public string Path { get; }
    public string FileName { get; }

    private bool _isPlaying;
    private bool _isPaused;

    public bool IsPlaying { get => _isPlaying; private set { if (SetProperty(ref _isPlaying, value)) OnPropertyChanged(nameof(ShowPreview)); } }
    public bool IsPaused { get => _isPaused; private set { if (SetProperty(ref _isPaused, value)) OnPropertyChanged(nameof(PlayPauseLabel)); } }

    public string PlayPauseLabel => _isPaused ? "▶ Resume" : "❚❚ Pause";
    public bool ShowPreview => !_isPlaying;

    public CabinMusicTrack(string path)
    {
        Path = path;
        // Inside this class Path names the property, so the static file-name helper must be
        // written with its full namespace.
        FileName = System.IO.Path.GetFileName(path);
    }

    public void SetPlaybackState(bool isThisPlaying, bool paused)
    {
        IsPlaying = isThisPlaying;
        IsPaused = isThisPlaying && paused;
    }
}
