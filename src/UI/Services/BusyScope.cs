/*
 * Shows the main view model's busy state for the lifetime of a using block; Update changes only
 * the detail text.
 */
using LanriVio.UI.ViewModels;

namespace LanriVio.UI.Services;

public sealed class BusyScope : IDisposable
{
    private bool _disposed;

    public BusyScope(string title, string detail = "")
    {
        MainViewModel.Instance.SetBusy(true, title, detail);
    }

    public void Update(string detail)
    {
        MainViewModel.Instance.SetBusy(true, detail: detail);
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so busy is cleared once.
        if (_disposed) return;
        _disposed = true;
        MainViewModel.Instance.SetBusy(false);
    }
}
