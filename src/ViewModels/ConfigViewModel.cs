/*
 * Lets the user pick a service, lists its configuration files through the bridge, loads the
 * selected file's text, and either saves edits back or opens the file in an external editor.
 * Changing the service reloads the file list, which clears the selection and the content. Changing
 * the file loads that file's content. `Status` reports the result of each step.
 */
using System.Collections.ObjectModel;
using LaraFree.Core;

namespace LaraFree.ViewModels;

public class ConfigViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;

    private string _selectedService = "apache";
    public string SelectedService
    {
        get => _selectedService;
        // The loader runs only when `Set` reports an actual change, so picking the same service
        // again does not reload the list.
        set { if (Set(ref _selectedService, value)) Fire(() => LoadFilesAsync()); }
    }

    private ConfigFileInfo? _selectedFile;
    public ConfigFileInfo? SelectedFile
    {
        get => _selectedFile;
        set { if (Set(ref _selectedFile, value)) Fire(() => LoadContentAsync()); }
    }

    private string _content = "";
    public string Content { get => _content; set => Set(ref _content, value); }

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    public ObservableCollection<ConfigFileInfo> Files { get; } = new();
    public List<string> Services { get; } = new() { "apache", "mysql", "mariadb", "redis", "php" };

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand EditCommand { get; }

    public ConfigViewModel(ILarafreeBridge bridge)
    {
        _bridge = bridge;
        // Both commands need a selected file; `SaveAsync` relies on this for its non-null
        // assertion.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => SelectedFile != null);
        EditCommand = new AsyncRelayCommand(EditAsync, () => SelectedFile != null);
        Fire(() => LoadFilesAsync());
    }

    private async Task LoadFilesAsync()
    {
        // Setting `SelectedFile` to null triggers its loader, but `LoadContentAsync` returns at
        // once for null. A list that arrives after the service changed again is dropped, and the
        // one kept replaces whatever an overlapping load added.
        var service = SelectedService;
        Files.Clear(); SelectedFile = null; Content = "";
        try
        {
            var files = await _bridge.ConfigList(service);
            if (service != SelectedService) return;
            Files.Clear();
            foreach (var f in files) Files.Add(f);
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    private async Task LoadContentAsync()
    {
        // A read that arrives after another file or service was picked is dropped, so Save never
        // writes one file's text into another.
        var file = SelectedFile;
        if (file == null) return;
        var text = await _bridge.ConfigRead(SelectedService, file.Name);
        if (file != SelectedFile) return;
        Content = text;
        Status = "Loaded " + file.Name;
    }

    private async Task SaveAsync()
    {
        try { await _bridge.ConfigWrite(SelectedService, SelectedFile!.Name, Content); Status = "Saved " + SelectedFile.Name + "."; }
        catch (Exception ex) { Status = "Save failed: " + ex.Message; }
    }

    private async Task EditAsync()
    {
        if (SelectedFile == null) return;
        try
        {
            var result = await _bridge.AppOpenEditorFile(SelectedFile.FullPath);
            // `Content` is not refreshed after external edits; reselecting the file reloads it
            // through the `SelectedFile` setter.
            Status = result.Ok ? "Opened " + SelectedFile.Name + " in editor (reselect the file to reload external changes)." : "Could not open editor: " + result.Message;
        }
        catch (Exception ex) { Status = "Could not open editor: " + ex.Message; }
    }
}
