/*
 * Builds a filterable list of one PHP version's extensions from the supplied info, lets the user
 * flip each one, and sends the whole name-to-enabled map to the bridge in a single apply. _all
 * holds every item and never changes after construction. Items is only the visible subset, rebuilt
 * by ApplyFilter whenever Search changes, so the counts come from _all and ignore the filter. Each
 * item gets RaiseCount as a callback so the count text can refresh after a toggle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LaraFree.Core;

namespace LaraFree.ViewModels;

// The per-version PHP extension switchboard: every extension of the active version,
// filtered by the search box, toggled and applied in one save.
public class PhpExtensionsDialogViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;
    private readonly Action _close;
    /// <summary>
    /// The master list; Items only ever holds references taken from it, so an extension toggled
    /// while filtered out of view is still saved.
    /// </summary>
    private readonly List<PhpExtensionItem> _all = new();

    public string VersionLabel { get; }
    public ObservableCollection<PhpExtensionItem> Items { get; } = new();
    public int TotalCount => _all.Count;
    public int EnabledCount => _all.Count(i => i.Enabled);
    public string CountText => $"{EnabledCount} of {TotalCount} enabled";

    private string _search = "";
    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) ApplyFilter(); }
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    private bool _statusIsError;
    public bool StatusIsError
    {
        get => _statusIsError;
        private set => Set(ref _statusIsError, value);
    }

    // true only when the save succeeded and the dialog closed because of it
    public bool AppliedOk { get; private set; }

    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public PhpExtensionsDialogViewModel(ILarafreeBridge bridge, string versionLabel,
        List<PhpExtensionInfo> info, Action close)
    {
        _bridge = bridge;
        _close = close;
        // A blank or whitespace label falls back to the placeholder text.
        VersionLabel = string.IsNullOrWhiteSpace(versionLabel) ? "no active version" : versionLabel;

        // RaiseCount is handed to every item as the hook that refreshes EnabledCount and
        // CountText.
        foreach (var e in info) _all.Add(new PhpExtensionItem(e.Name, e.Enabled, RaiseCount));

        SaveCommand = new AsyncRelayCommand(SaveAsync);
        CancelCommand = new RelayCommand(_close);
        ApplyFilter();
    }

    private void RaiseCount() { Raise(nameof(EnabledCount)); Raise(nameof(CountText)); }

    private void ApplyFilter()
    {
        // The query is trimmed and compared case-insensitively, so "GD " matches "gd"; an empty
        // query shows every item.
        var q = _search.Trim();
        Items.Clear();
        foreach (var i in _all)
            if (q.Length == 0 || i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) Items.Add(i);
    }

    private async Task SaveAsync()
    {
        StatusMessage = "Saving…";
        StatusIsError = false;
        // Every extension is sent, not just the changed ones, keyed case-insensitively by name.
        var enabled = _all.ToDictionary(i => i.Name, i => i.Enabled, StringComparer.OrdinalIgnoreCase);
        try
        {
            var r = await _bridge.PhpExtensionsApply(enabled);
            // On success the dialog closes at once; on a failed result or an exception it stays
            // open and shows the message as an error.
            if (r.Ok) { AppliedOk = true; _close(); return; }
            StatusMessage = r.Message;
            StatusIsError = true;
        }
        catch (Exception ex) { StatusMessage = ex.Message; StatusIsError = true; }
    }
}
