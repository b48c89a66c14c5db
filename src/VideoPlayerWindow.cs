/*
 * Plays one media file from a search result and starts at a hit's second. It offers play/pause,
 * five-second jumps, speed cycling, volume and a draggable timeline. The constructor wires the
 * embedded surface's events to handlers, then ApplyHitMetadata fills the labels and LoadMedia
 * starts the load. Opened, seeked and position events update _durationSeconds and the timeline
 * through UpdateTimeline. _isPlaying follows both the surface's play-state events and local
 * toggles. Other hits in the same file appear as markers that re-point _currentHit and seek to
 * them, and closing the window disposes the surface.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zentario.Desk;

public partial class VideoPlayerWindow : Window
{
    private readonly WebMediaSurface _player;
    private readonly IReadOnlyList<VideoHit> _sameFileHits;
    /// <summary>
    /// Rates cycled by the speed button; _speedIndex starts at 0, so playback begins at 1.0 and
    /// CycleSpeedClicked wraps from 2.0 back to 1.0.
    /// </summary>
    private static readonly double[] Speeds = [1.0, 1.25, 1.5, 2.0];

    private VideoHit _currentHit;
    /// <summary>
    /// Stays zero until a positive duration is reported; while zero, seeks are only floored at 0
    /// and the display shows a placeholder total.
    /// </summary>
    private double _durationSeconds;
    private int _speedIndex;
    private bool _isPlaying;
    /// <summary>
    /// True while the timeline thumb is held, so incoming position updates don't move the slider
    /// under the user.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Makes the window fit the video's shape only on the first MediaOpened.
    /// </summary>
    private bool _aspectFitted;

    internal VideoPlayerWindow(VideoHit currentHit, IReadOnlyList<VideoHit> sameFileHits, string? webProfile = null)
    {
        InitializeComponent();

        _currentHit = currentHit;
        _sameFileHits = sameFileHits;
        _player = new WebMediaSurface(webProfile);
        _player.MediaOpened += OnMediaOpened;
        _player.MediaSeeked += OnMediaSeeked;
        _player.MediaEnded += OnMediaEnded;
        _player.MediaFailed += OnMediaFailed;
        _player.PositionUpdated += OnPositionUpdated;
        // Surface play-state events overwrite the local flag, so the button follows playback
        // changes that start inside the surface.
        _player.PlayStateChanged += playing =>
        {
            _isPlaying = playing;
            UpdatePlayButton();
        };
        _player.SurfaceClicked += () => TogglePlay();
        _player.ShortcutPressed += HandleShortcut;

        PlayerHost.Content = _player;

        // The marker list is shown only when the file has more than one hit.
        if (_sameFileHits.Count > 1)
        {
            MarkersPanel.Visibility = Visibility.Visible;
            MarkersList.ItemsSource = _sameFileHits;
        }

        ApplyHitMetadata(currentHit);
        LoadMedia(currentHit);
    }

    private void ApplyHitMetadata(VideoHit hit)
    {
        // Stored so return-to-hit, evidence copying and Explorer use the marker chosen last, not
        // the hit the window opened with.
        _currentHit = hit;
        Title = $"{hit.Name} · {hit.Timestamp} — ZentaRio Desk";
        MediaTitle.Text = hit.Name;
        HitInfo.Text = DeskLanguage.Text($"命中时间：{hit.Timestamp}（第 {hit.Seconds} 秒） · 来源：{hit.Source} · {hit.Snippet}", $"Hit: {hit.Timestamp} ({hit.Seconds}s) · Source: {hit.Source} · {hit.Snippet}");
        ReturnToHitButton.Content = DeskLanguage.Text("回到命中秒 (" + hit.Timestamp + ")", "Back to " + hit.Timestamp);

        // For audio files the overlay fills the empty video area with the name and matched
        // snippet.
        if (VideoExtract.IsAudio(hit.Path))
        {
            AudioOverlay.Visibility = Visibility.Visible;
            AudioTitle.Text = hit.Name;
            AudioExcerpt.Text = hit.Snippet;
        }
        else
        {
            AudioOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void LoadMedia(VideoHit hit)
    {
        // A missing file leaves the message on screen and skips LoadAsync, so no media events
        // arrive and the timeline stays idle.
        if (!File.Exists(hit.Path))
        {
            StatusOverlay.Text = DeskLanguage.Text("文件不存在或已被移动。", "File not found or moved.");
            StatusOverlay.Visibility = Visibility.Visible;
            return;
        }

        StatusOverlay.Text = DeskLanguage.Text("正在定位到命中时间…", "Seeking to timestamp…");
        StatusOverlay.Visibility = Visibility.Visible;
        // Set before loading so the button reads Pause from the start.
        _isPlaying = true;
        UpdatePlayButton();
        // The current volume slider value and selected speed are passed in, so the load starts
        // with the user's settings.
        _player.LoadAsync(hit.Path, hit.Seconds, true, VolumeSlider.Value, Speeds[_speedIndex]);
    }

    private void OnMediaOpened()
    {
        _durationSeconds = _player.DurationSeconds;
        if (_durationSeconds > 0)
        {
            // Math.Max keeps the slider range at least 1, so a sub-second clip still has a usable
            // maximum.
            TimelineSlider.Maximum = Math.Max(1, _durationSeconds);
        }

        if (!_aspectFitted)
        {
            _aspectFitted = true;
            FitWindowToVideoAspect();
        }

        UpdateTimeline(_player.PositionSeconds);
    }

    private void OnMediaSeeked()
    {
        // The seeking message set by LoadMedia stays up until a seek completes.
        StatusOverlay.Visibility = Visibility.Collapsed;
        UpdateTimeline(_player.PositionSeconds);
    }

    private void OnPositionUpdated(double pos, double duration)
    {
        if (duration > 0)
        {
            _durationSeconds = duration;
            TimelineSlider.Maximum = Math.Max(1, duration);
        }

        UpdateTimeline(pos);
    }

    private void FitWindowToVideoAspect()
    {
        // Maximized or minimized windows are not resized.
        if (WindowState != WindowState.Normal) return;
        var videoWidth = _player.NaturalVideoWidth;
        var videoHeight = _player.NaturalVideoHeight;
        if (videoWidth <= 0 || videoHeight <= 0) return;

        // Chrome is the window space outside the video host; it is subtracted here and added back
        // so the video area, not the window, gets the aspect ratio.
        var chromeWidth = Math.Max(0, ActualWidth - VideoHost.ActualWidth);
        var chromeHeight = Math.Max(0, ActualHeight - VideoHost.ActualHeight);
        var work = SystemParameters.WorkArea;
        // Example: work area 1920x1040 with 40x160 chrome gives maxVideoW 1611.2 and maxVideoH
        // 734.4, floored at 480x320 on small screens.
        var maxVideoW = Math.Max(480, work.Width * 0.86 - chromeWidth);
        var maxVideoH = Math.Max(320, work.Height * 0.86 - chromeHeight);
        var aspect = (double)videoWidth / videoHeight;

        // Landscape video aims for 1080 wide. At 1920x1080 that gives 1080x607.5, so the window is
        // 1120x768. Portrait aims for 640. At 1080x1920 that is 1137.8 high, so it drops to 734.4
        // high and 413.1 wide.
        var targetW = videoWidth >= videoHeight ? Math.Min(maxVideoW, 1080) : Math.Min(maxVideoW, 640);
        var targetH = targetW / aspect;
        if (targetH > maxVideoH)
        {
            targetH = maxVideoH;
            targetW = targetH * aspect;
        }

        var newW = Math.Max(MinWidth, Math.Round(targetW + chromeWidth));
        var newH = Math.Max(MinHeight, Math.Round(targetH + chromeHeight));
        // Whatever the minimum sizes demand, the window is capped at 94% of the work area.
        if (newW > work.Width * 0.94) newW = Math.Round(work.Width * 0.94);
        if (newH > work.Height * 0.94) newH = Math.Round(work.Height * 0.94);

        Width = newW;
        Height = newH;
        // Centres the window in the work area, clamped so its top-left corner stays on screen.
        Left = Math.Max(work.Left, Math.Min(work.Right - Width, work.Left + (work.Width - Width) / 2));
        Top = Math.Max(work.Top, Math.Min(work.Bottom - Height, work.Top + (work.Height - Height) / 2));
    }

    private void JumpToSeconds(double seconds)
    {
        // With duration 120, a target of 125 becomes 120 and -3 becomes 0; with unknown duration
        // only the floor applies.
        var target = Math.Max(0, _durationSeconds > 0 ? Math.Min(seconds, _durationSeconds) : seconds);
        _player.Seek(target);
        // The timeline moves at once instead of waiting for the next position event.
        UpdateTimeline(target);
    }

    private void UpdateTimeline(double pos)
    {
        if (_isDragging) return;

        if (_durationSeconds > 0)
        {
            TimelineSlider.Value = Math.Clamp(pos, 0, _durationSeconds);
            // The casts truncate, so 59.9 seconds shows as 59.
            TimeDisplay.Text = VideoExtract.FormatSeconds((int)pos) + " / " + VideoExtract.FormatSeconds((int)_durationSeconds);
        }
        else
        {
            TimeDisplay.Text = VideoExtract.FormatSeconds((int)pos) + " / --:--:--";
        }
    }

    private void TogglePlay()
    {
        if (_isPlaying)
        {
            _player.Pause();
            _isPlaying = false;
        }
        else
        {
            _player.Play();
            _isPlaying = true;
        }

        UpdatePlayButton();
    }

    private void UpdatePlayButton()
    {
        PlayPauseButton.Content = _isPlaying ? DeskLanguage.Text("暂停", "Pause") : DeskLanguage.Text("播放", "Play");
    }

    private void TogglePlayClicked(object sender, RoutedEventArgs e) => TogglePlay();

    private void RewindClicked(object sender, RoutedEventArgs e) => JumpToSeconds(_player.PositionSeconds - 5);

    private void ForwardClicked(object sender, RoutedEventArgs e) => JumpToSeconds(_player.PositionSeconds + 5);

    private void ReturnToHitClicked(object sender, RoutedEventArgs e)
    {
        JumpToSeconds(_currentHit.Seconds);
        // Jumping back to the hit also resumes paused playback.
        if (!_isPlaying) TogglePlay();
    }

    private void MarkerClicked(object sender, RoutedEventArgs e)
    {
        // Marker buttons carry their hit in Tag; any other sender is ignored.
        if (sender is Button { Tag: VideoHit hit })
        {
            ApplyHitMetadata(hit);
            JumpToSeconds(hit.Seconds);
            if (!_isPlaying) TogglePlay();
        }
    }

    private void CycleSpeedClicked(object sender, RoutedEventArgs e)
    {
        // The remainder wraps the index back to 0 after the last speed.
        _speedIndex = (_speedIndex + 1) % Speeds.Length;
        var speed = Speeds[_speedIndex];
        _player.SetSpeed(speed);
        SpeedButton.Content = $"{speed:0.##}x";
    }

    /// <summary>
    /// The null check guards slider changes raised during InitializeComponent, before _player is
    /// assigned.
    /// </summary>
    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => _player?.SetVolume(e.NewValue);

    private void TimelineDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _isDragging = true;

    private void TimelineDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _isDragging = false;
        // The flag is cleared first, so UpdateTimeline is no longer skipped after the seek.
        JumpToSeconds(TimelineSlider.Value);
    }

    private void TimelineClicked(object sender, MouseButtonEventArgs e)
    {
        // During a drag the click is ignored, since DragCompleted performs the seek.
        if (!_isDragging) JumpToSeconds(TimelineSlider.Value);
    }

    private void OnMediaEnded()
    {
        _isPlaying = false;
        UpdatePlayButton();
    }

    private void OnMediaFailed(string _)
    {
        _isPlaying = false;
        UpdatePlayButton();
        StatusOverlay.Text = DeskLanguage.Text("内置播放器无法解码此文件，请点击右上角「打开所在目录」用系统播放器打开。", "Built-in player could not decode this file. Use Show in Explorer to open with your system player.");
        StatusOverlay.Visibility = Visibility.Visible;
    }

    private async void CopyEvidenceClicked(object sender, RoutedEventArgs e)
    {
        // The summary for the current hit is built asynchronously and copied once it is ready.
        Clipboard.SetText(await VideoExtract.BuildEvidenceSummaryAsync(_currentHit));
    }

    private void LocateFileClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The /select switch opens Explorer with the file highlighted, and the quotes keep
            // paths with spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _currentHit.Path + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Launch failures are shown as a warning instead of propagating.
            PromptWindow.ShowWarning(this, DeskLanguage.Text("无法打开目录", "Could not open folder"), ex.Message);
        }
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            e.Handled = true;
            TogglePlay();
        }
        else if (e.Key == Key.Left)
        {
            e.Handled = true;
            JumpToSeconds(_player.PositionSeconds - 5);
        }
        else if (e.Key == Key.Right)
        {
            e.Handled = true;
            JumpToSeconds(_player.PositionSeconds + 5);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// Applies the same key mapping as WindowKeyDown to key codes reported by the surface, so the
    /// keys work whichever side has focus.
    /// </summary>
    private void HandleShortcut(string code)
    {
        switch (code)
        {
            case "Space":
                TogglePlay();
                break;
            case "ArrowLeft":
                JumpToSeconds(_player.PositionSeconds - 5);
                break;
            case "ArrowRight":
                JumpToSeconds(_player.PositionSeconds + 5);
                break;
            case "Escape":
                Close();
                break;
        }
    }

    private void WindowClosed(object sender, EventArgs e)
    {
        // The surface is released when the window closes.
        _player.Dispose();
    }
}
