/*
 * Represents one cabin PA slot for binding: stage, name and hint are set once in the constructor,
 * and SetFile and SetPlaybackState are the only ways to change the file and playback flags. Each
 * flag setter raises change notices for the computed properties that read it, so ShowPreview and
 * PlayPauseLabel stay current without being stored.
 */
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>
/// One of the 12 fixed cabin PA slots. The stage, name and trigger
/// hint are fixed; only the assigned file (and its playback state) changes.
/// </summary>
public class CabinAnnouncementRow : ViewModelBase
{
    private bool _hasFile;
    private bool _isPlaying;
    private bool _isPaused;

    public int StageNumber { get; }
    public string Name { get; }
    public string TriggerHint { get; }
    public string Badge => StageNumber.ToString("00");
    public string StageLabel => $"PA{StageNumber:00} · {Name}";

    public string CurrentFilename
    {
        get => _currentFilename;
        private set => SetProperty(ref _currentFilename, value);
    }
    private string _currentFilename = "No announcement";

    /// <summary>
    /// ShowPreview reads both HasFile and IsPlaying, so each of those setters announces it whenever
    /// its own value actually changes.
    /// </summary>
    public bool HasFile { get => _hasFile; private set { if (SetProperty(ref _hasFile, value)) OnPropertyChanged(nameof(ShowPreview)); } }
    public bool IsPlaying { get => _isPlaying; private set { if (SetProperty(ref _isPlaying, value)) OnPropertyChanged(nameof(ShowPreview)); } }
    public bool IsPaused { get => _isPaused; private set { if (SetProperty(ref _isPaused, value)) OnPropertyChanged(nameof(PlayPauseLabel)); } }

    public string PlayPauseLabel => _isPaused ? "▶ Resume" : "❚❚ Pause";
    public bool ShowPreview => _hasFile && !_isPlaying;

    public CabinAnnouncementRow(int stageNumber, string name, string triggerHint, string path)
    {
        StageNumber = stageNumber;
        Name = name;
        TriggerHint = triggerHint;
        SetFile(path);
    }

    public void SetFile(string path)
    {
        // HasFile is set first because the next line reads it; a null, empty or whitespace path
        // counts as no file and shows the placeholder text.
        HasFile = !string.IsNullOrWhiteSpace(path);
        CurrentFilename = HasFile ? PaStore.DisplayName(path) : "No announcement";
    }

    public void SetPlaybackState(int? playingStage, bool paused)
    {
        // A null playingStage matches no row, so passing null clears every row. Paused only sticks
        // on the matching row: with stage 3 playing and paused, row 5 ends up neither playing nor
        // paused.
        var isThis = playingStage == StageNumber;
        IsPlaying = isThis;
        IsPaused = isThis && paused;
    }
}
