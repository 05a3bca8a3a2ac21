/*
 * Hosts a WebView2 browser that shows either a bundled local editor page served from the
 * application folder or the online workspace, and keeps the local document saved to disk. Each
 * page sends JSON messages with a "type" field, and the page's host decides which handler runs
 * them. Editor snapshots carry revision numbers: _documentRevision tracks the latest revision and
 * _savedRevision the last one written, and a 700 ms restartable timer writes the snapshot as a
 * .vibedoc JSON file through a temp file and a move, guarded by a semaphore. Switching documents,
 * uploading and closing the window all flush unsaved edits first. Uploading saves locally, keeps
 * the document pending, navigates to the online editor, and injects the document by script once
 * that page reports ready.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace CyraVik;

public partial class MainWindow : Window
{
    /// <summary>
    /// The trailing slash matters because the online editor address is built as AppUrl + "editor".
    /// </summary>
    private const string AppUrl = "https://docs-workspace.example/";
    private const string AppHost = "docs-workspace.example";
    /// <summary>
    /// Virtual host name that maps to the application folder; message routing, status text and
    /// NotifyLocalAsync all test for it to recognise the local editor.
    /// </summary>
    private const string LocalHost = "dorvatia.local";
    private const string LocalEditorUrl = "https://dorvatia.local/LocalEditor.html";
    private const string UpdateManifestUrl =
        "https://docs-workspace.example/desktop-app-update.json";
    /// <summary>
    /// The same HTML length cap applies to snapshots sent by the page and to files read from disk.
    /// </summary>
    private const int MaxDocumentCharacters = 250_000;
    /// <summary>
    /// Shared across windows, with an 8 second timeout; a timeout surfaces as
    /// TaskCanceledException, which CheckForUpdatesAsync swallows.
    /// </summary>
    private static readonly HttpClient UpdateClient = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Allows one file write at a time, so autosave ticks, explicit saves and the close-time save
    /// cannot write the same file concurrently.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Used as a debounce: every change stops and restarts it, so a save fires only once 700 ms
    /// have passed without further changes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// Set once the WebView2 core exists; navigation helpers and NotifyLocalAsync do nothing until
    /// then.
    /// </summary>
    private bool _isReady;
    /// <summary>
    /// True after the local page sends "dorvatia-ready"; NavigateToLocalEditor clears it on every
    /// navigation to that page.
    /// </summary>
    private bool _editorReady;
    /// <summary>
    /// Lets the second Close call made from OnWindowClosing pass through instead of being cancelled
    /// again.
    /// </summary>
    private bool _allowClose;
    private bool _uploadInProgress;
    /// <summary>
    /// Path to load the next time the local editor reports ready; it is cleared as soon as it is
    /// taken, so it loads once.
    /// </summary>
    private string? _documentToOpen;
    private string? _updateDownloadUrl;
    /// <summary>
    /// Save target; while it equals DraftPath the document counts as an unnamed draft, and an
    /// explicit Save turns into Save As.
    /// </summary>
    private string _documentPath;
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private EditorSnapshot? _currentDocument;
    /// <summary>
    /// An unsaved document is one where this differs from _savedRevision; with no snapshot yet, the
    /// initial 0 and -1 are ignored because _currentDocument is null.
    /// </summary>
    private int _documentRevision;
    private int _savedRevision = -1;
    /// <summary>
    /// Document waiting for the online page's ready message before it is injected.
    /// </summary>
    private LocalDocumentFile? _pendingUploadDocument;

    /// <summary>
    /// Per-user draft file under local application data, recomputed on each access.
    /// </summary>
    private static string DraftPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "NorreTra", "DorvaTia",
        "Drafts", "Current.vibedoc");

    /// <summary>
    /// documentToOpen, when given, is loaded in place of the draft once the local editor first
    /// reports ready.
    /// </summary>
    public MainWindow(string? documentToOpen = null)
    {
        InitializeComponent();
        _documentToOpen = documentToOpen;
        _documentPath = DraftPath;
        _autoSaveTimer = new System.Windows.Threading.DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(700)
        };
        _autoSaveTimer.Tick += async (_, _) => {
            // The tick stops the timer so each restart produces a single save.
            _autoSaveTimer.Stop();
            // Save errors are reported to the local page instead of escaping the async event
            // handler.
            try { await PersistCurrentDocumentAsync(); } catch (Exception exception) {
                await NotifyLocalAsync(new { type = "error", message = "Local save failed: " + exception.Message });
            }
        };
        // Runs on every construction, rewriting the per-user file association each time.
        RegisterDocumentAssociation();
        Closing += OnWindowClosing;
        Loaded += async (_, _) => {
            // Never let update metadata delay the workspace.
            _ = CheckForUpdatesAsync();
            await InitializeBrowserAsync();
        };
    }

    /// <summary>
    /// Creates the WebView2 environment with its own profile folder, maps the virtual host, wires
    /// the event handlers and opens the local editor; on failure _isReady stays false, so Reload
    /// retries this whole method.
    /// </summary>
    private async Task InitializeBrowserAsync()
    {
        ReloadButton.IsEnabled = false;
        StatusText.Text = "Starting your local workspace…";
        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "NorreTra", "DorvaTia",
                "WebView2");
            Directory.CreateDirectory(userData);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await Browser.EnsureCoreWebView2Async(environment);
            Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(LocalHost,
                AppContext.BaseDirectory, CoreWebView2HostResourceAccessKind.Deny);
            Browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
            Browser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            Browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // The status text depends on whether the completed page is on the local virtual host.
            Browser.CoreWebView2.NavigationCompleted += (_, args) => {
                if (!args.IsSuccess)
                {
                    StatusText.Text = "Unable to open this DorvaTia page.";
                    ErrorText.Text = "The local editor is available offline. If the online workspace failed, check your connection and try again.";
                    ErrorPanel.Visibility = Visibility.Visible;
                    return;
                }
                ErrorPanel.Visibility = Visibility.Collapsed;
                var source = Browser.CoreWebView2.Source;
                StatusText.Text = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Host == LocalHost
                    ? "Local editor · your draft stays on this PC" : "DorvaTia online workspace";
            };
            // _isReady is set before the first navigation so the handlers fired by it can use the
            // browser.
            _isReady = true;
            ReloadButton.IsEnabled = true;
            Browser.CoreWebView2.Navigate(LocalEditorUrl);
        }
        catch (Exception exception)
        {
            StatusText.Text = "DorvaTia could not start. Install or update Microsoft Edge WebView2 Runtime, then retry.";
            ErrorText.Text = exception.Message;
            ErrorPanel.Visibility = Visibility.Visible;
            ReloadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Async void event handler: only https pages are heard, the host picks the handler, and
    /// messages from any other host are dropped. Malformed JSON is ignored, and so is a non-string
    /// "type" or field, because JsonElement.GetString throws InvalidOperationException in that
    /// case.
    /// </summary>
    private async void OnWebMessageReceived(object? sender,
        CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!Uri.TryCreate(args.Source, UriKind.Absolute, out var origin) ||
            origin.Scheme != Uri.UriSchemeHttps) return;
        try
        {
            using var message = JsonDocument.Parse(args.WebMessageAsJson);
            var root = message.RootElement;
            if (!root.TryGetProperty("type", out var kind)) return;
            var type = kind.GetString();
            if (string.Equals(origin.Host, LocalHost, StringComparison.OrdinalIgnoreCase))
            {
                await HandleLocalMessageAsync(type, root);
            }
            else if (string.Equals(origin.Host, AppHost, StringComparison.OrdinalIgnoreCase))
            {
                await HandleCloudMessageAsync(type, root);
            }
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs commands from the local editor page; unknown types are ignored.
    /// </summary>
    private async Task HandleLocalMessageAsync(string? type, JsonElement root)
    {
        switch (type)
        {
            // On ready, the first match wins: an explicitly requested file, then an existing file
            // at the current save path, and only then the page's own starting content as a new
            // draft.
            case "dorvatia-ready":
                _editorReady = true;
                if (!string.IsNullOrWhiteSpace(_documentToOpen))
                {
                    var requested = _documentToOpen;
                    // Cleared before loading so a later ready message, for example after a reload,
                    // does not reopen the same file.
                    _documentToOpen = null;
                    await LoadDocumentAsync(requested);
                }
                else if (File.Exists(_documentPath))
                {
                    await LoadDocumentAsync(_documentPath);
                }
                else if (TryReadEditorSnapshot(root, out var snapshot, out var revision))
                {
                    // The first browser page creates the initial draft.
                    _currentDocument = snapshot;
                    _documentRevision = revision;
                    // Setting the saved revision one below marks the draft as unsaved, so the
                    // timer's save writes it; revision 1 gives a saved revision of 0.
                    _savedRevision = revision - 1;
                    _autoSaveTimer.Stop();
                    _autoSaveTimer.Start();
                }
                break;
            // Each edit replaces the snapshot and restarts the debounce; snapshots that fail
            // validation are dropped silently.
            case "dorvatia-local-change":
                if (TryReadEditorSnapshot(root, out var changed, out var changedRevision))
                {
                    _currentDocument = changed;
                    _documentRevision = changedRevision;
                    _autoSaveTimer.Stop();
                    _autoSaveTimer.Start();
                }
                break;
            case "dorvatia-save-local":
                await SaveCurrentDocumentAsync();
                break;
            case "dorvatia-save-as":
                await SaveAsAsync();
                break;
            case "dorvatia-open-local":
                await OpenDocumentAsync();
                break;
            case "dorvatia-new-local":
                await CreateNewDocumentAsync();
                break;
            case "dorvatia-upload-request":
                await UploadToOnlineAsync();
                break;
            case "dorvatia-online-workspace":
                OpenOnlineWorkspace();
                break;
        }
    }

    /// <summary>
    /// Handles the online page: ready triggers injection of a pending upload, uploaded clears it,
    /// and an error only resets the in-progress flag.
    /// </summary>
    private async Task HandleCloudMessageAsync(string? type, JsonElement root)
    {
        if (type == "dorvatia-ready")
        {
            // This ready message arrives after UploadToOnlineAsync navigates to the online editor.
            if (_pendingUploadDocument is not null && !_uploadInProgress) await SendPendingUploadAsync();
            return;
        }
        if (type == "dorvatia-uploaded")
        {
            _pendingUploadDocument = null;
            _uploadInProgress = false;
            var title = root.TryGetProperty("title", out var titleProperty) ? titleProperty.GetString() : null;
            StatusText.Text = string.IsNullOrWhiteSpace(title) ? "Document uploaded to DorvaTia online"
                : title + " uploaded to DorvaTia online";
            return;
        }
        // The pending document is kept, so a later ready message from the online page sends it
        // again.
        if (type == "dorvatia-upload-error")
        {
            _uploadInProgress = false;
            var message = root.TryGetProperty("message", out var messageProperty) ? messageProperty.GetString() : null;
            StatusText.Text = "Online upload needs attention";
            ErrorText.Text = string.IsNullOrWhiteSpace(message)
                ? "Sign in to DorvaTia, then choose Upload to Vibe Online again."
                : message;
            ErrorPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Requires an integer "revision" plus "document.title" and "document.contentHtml". A blank
    /// title becomes "Untitled document", and a title over 180 characters or HTML over
    /// MaxDocumentCharacters rejects the whole snapshot.
    /// </summary>
    private static bool TryReadEditorSnapshot(JsonElement root, out EditorSnapshot? snapshot,
        out int revision)
    {
        snapshot = null;
        revision = 0;
        if (!root.TryGetProperty("revision", out var revisionElement) ||
            !revisionElement.TryGetInt32(out revision) ||
            !root.TryGetProperty("document", out var document) ||
            !document.TryGetProperty("title", out var titleElement) ||
            !document.TryGetProperty("contentHtml", out var htmlElement)) return false;
        var title = (titleElement.GetString() ?? "Untitled document").Trim();
        var html = htmlElement.GetString() ?? "";
        if (title.Length == 0) title = "Untitled document";
        if (title.Length > 180 || html.Length > MaxDocumentCharacters) return false;
        snapshot = new EditorSnapshot(revision, title, html);
        return true;
    }

    /// <summary>
    /// Writes per-user HKCU Software\Classes keys that map .vibedoc to a DorvaTia.Document type,
    /// with this executable as its icon and as its open command. Lacking permissions leaves the
    /// association unchanged without error.
    /// </summary>
    private static void RegisterDocumentAssociation()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable)) return;
        try
        {
            using var extension = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\.vibedoc");
            extension?.SetValue(string.Empty, "DorvaTia.Document");
            using var type = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\DorvaTia.Document");
            type?.SetValue(string.Empty, "DorvaTia document");
            using var icon = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\DorvaTia.Document\DefaultIcon");
            // ",0" selects the first icon resource in the executable.
            icon?.SetValue(string.Empty, "\"" + executable + "\",0");
            using var command = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\DorvaTia.Document\shell\open\command");
            // The quoted "%1" passes the opened file's path as one argument, even when it contains
            // spaces.
            command?.SetValue(string.Empty, "\"" + executable + "\" \"%1\"");
        }
        catch (UnauthorizedAccessException) { }
        catch (SecurityException) { }
    }

    /// <summary>
    /// Reads and validates the file, points the save path at it, pushes its content into the page
    /// and marks the page's returned revision as saved. A read or validation failure leaves
    /// _documentPath unchanged, because it is assigned only after ReadDocumentFileAsync returns.
    /// </summary>
    private async Task LoadDocumentAsync(string path)
    {
        try
        {
            var file = await ReadDocumentFileAsync(path);
            _documentPath = Path.GetFullPath(path);
            // Stopping the timer right after switching the path keeps a pending tick from writing
            // the previous snapshot into the newly opened file.
            _autoSaveTimer.Stop();
            // The content and the file name are serialized as JSON literals, so quotes and markup
            // in them cannot break the injected script.
            var payload = JsonSerializer.Serialize(new { title = file.Title, contentHtml = file.ContentHtml }, WebJson);
            var resultJson = await Browser.CoreWebView2.ExecuteScriptAsync(
                $"window.dorvaTiaLoadLocalFile?.({payload}, {JsonSerializer.Serialize(Path.GetFileName(path), WebJson)});");
            // The page function returns its new revision; if the function is missing the result is
            // null and the revision becomes 0.
            _documentRevision = ReadScriptInteger(resultJson);
            _savedRevision = _documentRevision;
            _currentDocument = new EditorSnapshot(_documentRevision, file.Title, file.ContentHtml);
            await NotifyLocalAsync(new { type = "saved", revision = _documentRevision,
                location = Path.GetFileName(path) });
            StatusText.Text = "Opened " + Path.GetFileName(path) + " · saved locally";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not open the local document";
            ErrorText.Text = exception.Message;
            ErrorPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Checks the byte size before reading: over 1,000,000 bytes is rejected. The file must carry
    /// format "vibedoc", version 1, "title" and snake_case "content_html". A missing file throws
    /// FileNotFoundException from FileInfo.Length.
    /// </summary>
    private static async Task<LocalDocumentFile> ReadDocumentFileAsync(string path)
    {
        var fileInfo = new FileInfo(path);
        if (fileInfo.Length > 1_000_000) throw new InvalidDataException("This document is too large to open in DorvaTia.");
        using var data = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var root = data.RootElement;
        if (!root.TryGetProperty("format", out var format) || format.GetString() != "vibedoc" ||
            !root.TryGetProperty("version", out var version) || !version.TryGetInt32(out var versionNumber) ||
            versionNumber != 1 || !root.TryGetProperty("title", out var titleElement) ||
            !root.TryGetProperty("content_html", out var htmlElement))
            throw new InvalidDataException("This is not a supported DorvaTia document.");
        var title = (titleElement.GetString() ?? "Untitled document").Trim();
        var html = htmlElement.GetString() ?? "";
        // Unlike editor snapshots, an empty title here is rejected rather than replaced.
        if (title.Length is 0 or > 180 || html.Length > MaxDocumentCharacters)
            throw new InvalidDataException("The DorvaTia document has invalid or oversized content.");
        return new LocalDocumentFile(title, html);
    }

    private async void Open_Click(object sender, RoutedEventArgs e) => await OpenDocumentAsync();

    /// <summary>
    /// Saves the current edits first and stops if the user declines to discard them. The chosen
    /// path goes to _documentToOpen; since NavigateToLocalEditor clears _editorReady when it
    /// navigates, the load normally happens in the ready handler.
    /// </summary>
    private async Task OpenDocumentAsync()
    {
        if (!await PreserveCurrentBeforeSwitchAsync()) return;
        var dialog = new OpenFileDialog
        {
            Title = "Open a DorvaTia document",
            Filter = "DorvaTia document (*.vibedoc)|*.vibedoc|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        _documentToOpen = dialog.FileName;
        NavigateToLocalEditor();
        if (_editorReady) await LoadDocumentAsync(dialog.FileName);
    }

    /// <summary>
    /// Returns true when there is nothing unsaved or the save worked; on a save failure the user
    /// decides, and Yes continues without the edits while No keeps the current document.
    /// </summary>
    private async Task<bool> PreserveCurrentBeforeSwitchAsync()
    {
        _autoSaveTimer.Stop();
        if (_currentDocument is null || _savedRevision == _documentRevision) return true;
        try
        {
            await PersistCurrentDocumentAsync();
            return true;
        }
        catch (Exception exception)
        {
            return MessageBox.Show(this,
                "DorvaTia could not save this draft locally:\n\n" + exception.Message +
                "\n\nDiscard the unsaved edits and continue?",
                "Local save failed", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
    }

    /// <summary>
    /// The new document targets DraftPath and is marked unsaved, so the debounced save writes it
    /// over the draft file after the previous draft has been flushed.
    /// </summary>
    private async Task CreateNewDocumentAsync()
    {
        if (!await PreserveCurrentBeforeSwitchAsync()) return;
        if (!_editorReady) NavigateToLocalEditor();
        var file = new LocalDocumentFile("Untitled document",
            "<h1>Untitled document</h1><p>Start writing your document here.</p>");
        await LoadSnapshotIntoEditorAsync(file, DraftPath, markUnsaved: true);
    }

    /// <summary>
    /// With markUnsaved the saved revision is set one below the page's revision and the timer
    /// starts; without it the page is told the revision is already saved.
    /// </summary>
    private async Task LoadSnapshotIntoEditorAsync(LocalDocumentFile file, string path, bool markUnsaved)
    {
        _documentPath = path;
        var payload = JsonSerializer.Serialize(new { title = file.Title, contentHtml = file.ContentHtml }, WebJson);
        var result = await Browser.CoreWebView2.ExecuteScriptAsync(
            $"window.dorvaTiaLoadLocalFile?.({payload}, {JsonSerializer.Serialize(Path.GetFileName(path), WebJson)});");
        _documentRevision = ReadScriptInteger(result);
        _currentDocument = new EditorSnapshot(_documentRevision, file.Title, file.ContentHtml);
        _savedRevision = markUnsaved ? _documentRevision - 1 : _documentRevision;
        if (markUnsaved)
        {
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }
        else
        {
            await NotifyLocalAsync(new { type = "saved", revision = _documentRevision, location = Path.GetFileName(path) });
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveCurrentDocumentAsync();
    private async void SaveCopy_Click(object sender, RoutedEventArgs e) => await SaveAsAsync();
    private async void Upload_Click(object sender, RoutedEventArgs e) => await UploadToOnlineAsync();

    /// <summary>
    /// While on the draft path, Save asks for a file name, so the shared draft never becomes the
    /// named file; other paths are written in place and errors are shown in both the window and the
    /// page.
    /// </summary>
    private async Task SaveCurrentDocumentAsync()
    {
        if (_currentDocument is null) return;
        _autoSaveTimer.Stop();
        if (string.Equals(_documentPath, DraftPath, StringComparison.OrdinalIgnoreCase))
        {
            await SaveAsAsync();
            return;
        }
        try
        {
            await PersistCurrentDocumentAsync();
        }
        catch (Exception exception)
        {
            StatusText.Text = "Local save failed";
            ErrorText.Text = exception.Message;
            ErrorPanel.Visibility = Visibility.Visible;
            await NotifyLocalAsync(new { type = "error", message = "Local save failed: " + exception.Message });
        }
    }

    /// <summary>
    /// Proposes a file name from the sanitized title. Cancelling changes nothing, and a failed
    /// write restores the previous path so later autosaves go back to the earlier file.
    /// </summary>
    private async Task SaveAsAsync()
    {
        if (_currentDocument is null) return;
        var dialog = new SaveFileDialog
        {
            Title = "Save a DorvaTia document on this PC",
            Filter = "DorvaTia document (*.vibedoc)|*.vibedoc",
            DefaultExt = ".vibedoc",
            AddExtension = true,
            FileName = SafeFileName(_currentDocument.Title) + ".vibedoc",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        var previousPath = _documentPath;
        _documentPath = dialog.FileName;
        _autoSaveTimer.Stop();
        try
        {
            await PersistCurrentDocumentAsync();
        }
        catch (Exception exception)
        {
            _documentPath = previousPath;
            StatusText.Text = "Local save failed";
            ErrorText.Text = exception.Message;
            ErrorPanel.Visibility = Visibility.Visible;
            await NotifyLocalAsync(new { type = "error", message = "Local save failed: " + exception.Message });
        }
    }

    /// <summary>
    /// The revision and snapshot are captured before any await, so edits that arrive during the
    /// write are detected afterwards. It serializes snake_case content_html to match
    /// ReadDocumentFileAsync.
    /// </summary>
    private async Task PersistCurrentDocumentAsync()
    {
        // With no snapshot or path it returns quietly, and callers treat that as a successful
        // save.
        if (_currentDocument is null || string.IsNullOrWhiteSpace(_documentPath)) return;
        var targetRevision = _documentRevision;
        var snapshot = _currentDocument;
        var json = JsonSerializer.Serialize(new { format = "vibedoc", version = 1, title = snapshot.Title,
            content_html = snapshot.ContentHtml }, new JsonSerializerOptions { WriteIndented = true });
        var targetPath = Path.GetFullPath(_documentPath);
        var directory = Path.GetDirectoryName(targetPath)
            ?? throw new InvalidOperationException("The document path is not valid.");
        // Only the file operations are inside the gate; serialization happens before waiting for
        // it.
        await _saveGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(directory);
            var tempPath = Path.Combine(directory,
                "." + Path.GetFileName(targetPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await File.WriteAllTextAsync(tempPath, json);
                // The write-then-move order means the target holds either its old content or the
                // complete new content, never a partial write.
                File.Move(tempPath, targetPath, overwrite: true);
            }
            finally
            {
                // Removes the temp file only when the write or move failed before the rename.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }
        finally
        {
            _saveGate.Release();
        }

        // Example: target revision 5, the editor sends 6 during the write; 6 differs from 5, so
        // revision 5 is not marked saved and the timer is restarted to write 6.
        if (_documentRevision == targetRevision)
        {
            _savedRevision = targetRevision;
            var location = string.Equals(targetPath, DraftPath, StringComparison.OrdinalIgnoreCase)
                ? "Local draft" : Path.GetFileName(targetPath);
            StatusText.Text = "Saved locally · " + location;
            await NotifyLocalAsync(new { type = "saved", revision = targetRevision, location = location });
        }
        else
        {
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }
    }

    /// <summary>
    /// Does nothing while an upload is flagged or before any snapshot exists. A failed local save
    /// stops the upload before navigation; on success the document is kept pending and the online
    /// editor is opened.
    /// </summary>
    private async Task UploadToOnlineAsync()
    {
        if (_uploadInProgress || _currentDocument is null) return;
        _autoSaveTimer.Stop();
        if (string.IsNullOrWhiteSpace(_documentPath))
        {
            await SaveAsAsync();
            // Cancelling the Save As dialog leaves the path blank, and the upload stops here.
            if (string.IsNullOrWhiteSpace(_documentPath)) return;
        }

        try
        {
            await PersistCurrentDocumentAsync();
            var snapshot = _currentDocument;
            _pendingUploadDocument = new LocalDocumentFile(snapshot.Title, snapshot.ContentHtml);
            _uploadInProgress = false;
            StatusText.Text = "Opening DorvaTia online… your local copy is saved.";
            Browser.CoreWebView2.Navigate(AppUrl + "editor");
        }
        catch (Exception exception)
        {
            StatusText.Text = "Save locally before uploading";
            ErrorText.Text = exception.Message;
            ErrorPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The flag is set before the script runs, so repeated ready messages do not resend until an
    /// uploaded or error message resets it.
    /// </summary>
    private async Task SendPendingUploadAsync()
    {
        if (_pendingUploadDocument is null || _uploadInProgress) return;
        _uploadInProgress = true;
        var payload = JsonSerializer.Serialize(new {
            title = _pendingUploadDocument.Title,
            contentHtml = _pendingUploadDocument.ContentHtml
        }, WebJson);
        await Browser.CoreWebView2.ExecuteScriptAsync("window.dorvaTiaOpenFile?.(" + payload + ");");
    }

    private void OpenOnline_Click(object sender, RoutedEventArgs e) => OpenOnlineWorkspace();

    /// <summary>
    /// Discards any pending upload, so the online page's ready message injects nothing.
    /// </summary>
    private void OpenOnlineWorkspace()
    {
        if (!_isReady) return;
        _pendingUploadDocument = null;
        _uploadInProgress = false;
        ErrorPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "Opening the DorvaTia online workspace…";
        Browser.CoreWebView2.Navigate(AppUrl + "editor");
    }

    /// <summary>
    /// When the file exists, the ready message of the freshly loaded page reloads it, because the
    /// ready handler loads an existing file at _documentPath.
    /// </summary>
    private void LocalEditor_Click(object sender, RoutedEventArgs e)
    {
        NavigateToLocalEditor();
        if (_editorReady && File.Exists(_documentPath))
        {
            _ = LoadDocumentAsync(_documentPath);
        }
    }

    private void NavigateToLocalEditor()
    {
        if (!_isReady) return;
        _editorReady = false;
        ErrorPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "Opening your local DorvaTia draft…";
        Browser.CoreWebView2.Navigate(LocalEditorUrl);
    }

    /// <summary>
    /// Allowed https hosts load in place; everything else is cancelled and passed to OpenExternal,
    /// which opens only https addresses, so other schemes are dropped.
    /// </summary>
    private void OnNavigationStarting(object? sender,
        CoreWebView2NavigationStartingEventArgs args)
    {
        // Keep the online workspace and its bundled offline fallback in-place;
        // send every other browser destination to the default HTTPS browser.
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var requested) &&
            requested.Scheme == Uri.UriSchemeHttps &&
            (string.Equals(requested.Host, AppHost, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(requested.Host, LocalHost, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
            return;
        }
        args.Cancel = true;
        OpenExternal(args.Uri);
    }

    /// <summary>
    /// The Unix-seconds query value and the no-cache header both keep a cached manifest from being
    /// used. A newer version is shown only when its download link is https on AppHost with the
    /// exact installer path.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{UpdateManifestUrl}?check={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            request.Headers.CacheControl =
                new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var response = await UpdateClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var manifest = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = manifest.RootElement;
            if (!root.TryGetProperty("version", out var versionElement) ||
                !Version.TryParse(versionElement.GetString(), out var availableVersion))
            {
                return;
            }
            var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
            if (NormalizeVersion(availableVersion).CompareTo(NormalizeVersion(currentVersion)) <= 0) return;
            if (!root.TryGetProperty("downloadUrl", out var downloadElement) ||
                !Uri.TryCreate(downloadElement.GetString(), UriKind.Absolute, out var download) ||
                download.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(download.Host, AppHost, StringComparison.OrdinalIgnoreCase) ||
                download.AbsolutePath != "/downloads/DorvaTia-Setup.msi")
            {
                return; // Never open an update link outside the official portal.
            }

            _updateDownloadUrl = download.ToString();
            // Shows three version components, for example "Update to 2.4.1".
            UpdateButton.Content = "Update to " + availableVersion.ToString(3);
            if (root.TryGetProperty("releaseNotes", out var notes))
            {
                UpdateButton.ToolTip = notes.GetString();
            }
            UpdateButton.Visibility = Visibility.Visible;
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        catch (JsonException) { }
    }

    private static Version NormalizeVersion(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_updateDownloadUrl))
            OpenExternal(_updateDownloadUrl);
    }

    /// <summary>
    /// Every new-window request is handled here, so no popup window ever opens inside the app.
    /// </summary>
    private void OnNewWindowRequested(object? sender,
        CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        OpenExternal(args.Uri);
    }

    /// <summary>
    /// Accepts only absolute https addresses and hands them to the shell, which opens the default
    /// browser.
    /// </summary>
    private static void OpenExternal(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
        catch { /* Don’t crash the app if the OS browser is unavailable. */ }
    }

    /// <summary>
    /// Reruns the whole startup when it never succeeded; otherwise it reloads the current page, and
    /// a reloaded local editor sends ready again.
    /// </summary>
    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        if (!_isReady)
        {
            await InitializeBrowserAsync();
            return;
        }
        StatusText.Text = "Refreshing DorvaTia…";
        Browser.CoreWebView2.Reload();
    }

    /// <summary>
    /// Calls the page's notify function only while the local editor is displayed; on any other page
    /// the message is dropped.
    /// </summary>
    private async Task NotifyLocalAsync(object message)
    {
        if (!_isReady || !Uri.TryCreate(Browser.CoreWebView2.Source, UriKind.Absolute, out var current) ||
            current.Host != LocalHost) return;
        var payload = JsonSerializer.Serialize(message, WebJson);
        await Browser.CoreWebView2.ExecuteScriptAsync("window.dorvaTiaNotify?.(" + payload + ");");
    }

    /// <summary>
    /// ExecuteScriptAsync returns the result as JSON text: 12 gives 12, "12" gives 12, and null,
    /// other values or unparsable text give 0.
    /// </summary>
    private static int ReadScriptInteger(string scriptResult)
    {
        try
        {
            using var result = JsonDocument.Parse(scriptResult);
            if (result.RootElement.ValueKind == JsonValueKind.Number &&
                result.RootElement.TryGetInt32(out var number)) return number;
            if (result.RootElement.ValueKind == JsonValueKind.String &&
                int.TryParse(result.RootElement.GetString(), out number)) return number;
        }
        catch (JsonException) { }
        return 0;
    }

    /// <summary>
    /// Replaces characters that are invalid in file names with '_', so "Q3: Plan/Draft" becomes
    /// "Q3_ Plan_Draft"; a blank result falls back to "Untitled document".
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        return safe.Length == 0 ? "Untitled document" : safe;
    }

    /// <summary>
    /// The close is cancelled synchronously, before the first await, because the async void handler
    /// returns to the window at that await. After the save it sets _allowClose and calls Close
    /// again; answering No to the warning keeps the window open.
    /// </summary>
    private async void OnWindowClosing(object? sender, CancelEventArgs args)
    {
        if (_allowClose) return;
        args.Cancel = true;
        _autoSaveTimer.Stop();
        try
        {
            if (_currentDocument is not null && _savedRevision != _documentRevision)
                await PersistCurrentDocumentAsync();
        }
        catch (Exception exception)
        {
            if (MessageBox.Show(this,
                "DorvaTia could not save this draft locally:\n\n" + exception.Message +
                "\n\nClose anyway?", "Local save failed",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Editor state as last reported by the page, with its revision.
    /// </summary>
    private sealed record EditorSnapshot(int Revision, string Title, string ContentHtml);
    /// <summary>
    /// Title and HTML pair used for files read from disk, new documents and pending uploads.
    /// </summary>
    private sealed record LocalDocumentFile(string Title, string ContentHtml);
}
