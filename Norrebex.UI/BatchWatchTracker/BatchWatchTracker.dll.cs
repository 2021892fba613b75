/*
 * Window that polls on a timer until a picker window has stayed closed for IDLE_MS, then clicks
 * the batch artifacts panel. The constructor records the picker path and start time and starts the
 * timer; each tick either restarts the idle clock or checks it.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;

namespace BatchWatchTracker;

public partial class TrackerWindow : Window
{
    public TrackerWindow(string pickerPath)
    {
        _pickerPath = pickerPath;
        _startTime = DateTime.Now;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        if (await IsPickerWindowOpenAsync())
        {
            _firstSeenTime = DateTime.Now;  // Reset: picker still open
            UpdateStatus("Watching...");
            Log("Picker window still open - resetting timer");
        }
        else
        {
            var elapsed = DateTime.Now - _firstSeenTime;
            if (elapsed.TotalMilliseconds >= IDLE_MS)
            {
                Log("Timer expired - clicking batch artifacts panel");
                await ClickBatchArtifactsPanelAsync();  // Single executable call
            }
            else
            {
                // IDLE_MS/1000 is integer division, so a limit of 2500 ms would be shown as 2s.
                UpdateStatus($"Waiting... ({elapsed.TotalSeconds:F1}s / {IDLE_MS/1000}s)");
                Log($"Picker window closed ({elapsed.TotalSeconds:F1}s elapsed)");
            }
        }
    }
}
