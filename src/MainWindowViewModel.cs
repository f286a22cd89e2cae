/*
 * Exposes the main window's pairing, sync and hook state as bindable properties and commands. One
 * VibeLinkConfig instance is loaded in the constructor and handed to the state store, client and
 * publisher; ReloadConfig copies freshly loaded values into that same object instead of replacing
 * it, so all of them see current values. Most network actions run through RunUiActionAsync, which
 * shows a progress message, routes a remote disconnect to HandleRemoteDisconnectAsync and shows
 * any other exception's message. Refresh re-reads config and sessions and recomputes every
 * displayed string, and the six one-character digit properties concatenate into PairCode.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace VibeLink.Windows;

/// <summary>
/// SetProperty returns true only when the value actually changed and PropertyChanged was raised, so
/// callers use the result to raise dependent properties just once.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Strings compare by value, so assigning identical text raises no notification.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed class MainWindowViewModel : ViewModelBase
{
    private readonly IMainWindowDialogService _dialogService;
    private readonly VibeLinkConfig _config;
    private readonly LocalStateStore _stateStore;
    private readonly VibeLinkClient _vibeLinkClient;
    private readonly StatePublisher _publisher;
    private readonly HookInstaller _hookInstaller;
    /// <summary>
    /// Kept as the concrete type so IsPaired and the digit setters can call RaiseCanExecuteChanged;
    /// PairCommand exposes the same instance.
    /// </summary>
    private readonly AsyncRelayCommand _pairCommand;
    /// <summary>
    /// These two flags gate PollPairStatusAsync so an overlapping poll, or a poll while the
    /// remote-disconnect dialog is open, returns at once.
    /// </summary>
    private bool _isCheckingPairStatus;
    private bool _isShowingRemoteDisconnectDialog;
    private bool _isPaired;
    /// <summary>
    /// True while SetPairCode fills all six digits.
    /// </summary>
    private bool _isUpdatingPairDigits;
    private string _pairDigit0 = "";
    private string _pairDigit1 = "";
    private string _pairDigit2 = "";
    private string _pairDigit3 = "";
    private string _pairDigit4 = "";
    private string _pairDigit5 = "";
    private string _vibeLinkStatusText = "未配对";
    private string _lastSyncText = "请先输入 iPhone 配对码绑定这台 Windows 电脑。";
    private string _pairIdText = "Pair ID: 未配对";
    private string _codexHookStatus = "未检查";
    private string _claudeHookStatus = "未检查";
    private string _debugMessage = string.Empty;
    /// <summary>
    /// Mapped to a state name by SelectedDebugState; values outside 0 to 5 mean permission.
    /// </summary>
    private int _selectedDebugStateIndex;

    public MainWindowViewModel(IMainWindowDialogService dialogService)
    {
        _dialogService = dialogService;
        _config = VibeLinkConfig.Load();
        _stateStore = new LocalStateStore(_config);
        _vibeLinkClient = new VibeLinkClient(_config);
        _publisher = new StatePublisher(_config, _stateStore, _vibeLinkClient);
        _hookInstaller = new HookInstaller();

        AgentPathText = $"Hook EXE 路径  {Environment.ProcessPath ?? "VibeLink.exe"}";
        DebugMessage = $"已读取配置：{VibeLinkConfig.ConfigPath}";
        // Created before Refresh runs below, because setting IsPaired and SetPairCode both call
        // RaiseCanExecuteChanged on it; the predicate reads CanPair fresh on each query.
        _pairCommand = new AsyncRelayCommand(PairAsync, () => CanPair);
        PairCommand = _pairCommand;
        DisconnectCommand = new AsyncRelayCommand(DisconnectAsync);
        CheckVibeLinkCommand = new AsyncRelayCommand(CheckVibeLinkAsync);
        PublishCommand = new AsyncRelayCommand(PublishAsync);
        DebugPushCommand = new AsyncRelayCommand(DebugPushAsync);
        CopyHooksCommand = new AsyncRelayCommand(CopyHooksAsync);
        RefreshCommand = new RelayCommand(RefreshFromCommand);
        ClearCommand = new RelayCommand(ClearState);
        CheckHooksCommand = new RelayCommand(CheckHooks);
        InstallHooksCommand = new RelayCommand(InstallHooks);
        UninstallHooksCommand = new RelayCommand(UninstallHooks);
        Refresh();
    }

    public ICommand PairCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand CheckVibeLinkCommand { get; }
    public ICommand PublishCommand { get; }
    public ICommand DebugPushCommand { get; }
    public ICommand CopyHooksCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CheckHooksCommand { get; }
    public ICommand InstallHooksCommand { get; }
    public ICommand UninstallHooksCommand { get; }

    public SessionSummaryViewModel CodexSummary { get; } = new();
    public SessionSummaryViewModel ClaudeSummary { get; } = new();
    public string AgentPathText { get; }
    public bool IsDebugSimulationVisible => false;

    /// <summary>
    /// IsNotPaired and CanPair are computed from this value, so the setter raises them and asks the
    /// pair button to re-query, but only on a real change.
    /// </summary>
    public bool IsPaired
    {
        get => _isPaired;
        private set
        {
            if (SetProperty(ref _isPaired, value))
            {
                OnPropertyChanged(nameof(IsNotPaired));
                OnPropertyChanged(nameof(CanPair));
                _pairCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsNotPaired => !IsPaired;

    /// <summary>
    /// Each digit setter goes through SetPairDigit, which reduces the input to at most one
    /// uppercase ASCII letter or digit.
    /// </summary>
    public string PairDigit0
    {
        get => _pairDigit0;
        set => SetPairDigit(ref _pairDigit0, value, nameof(PairDigit0));
    }

    public string PairDigit1
    {
        get => _pairDigit1;
        set => SetPairDigit(ref _pairDigit1, value, nameof(PairDigit1));
    }

    public string PairDigit2
    {
        get => _pairDigit2;
        set => SetPairDigit(ref _pairDigit2, value, nameof(PairDigit2));
    }

    public string PairDigit3
    {
        get => _pairDigit3;
        set => SetPairDigit(ref _pairDigit3, value, nameof(PairDigit3));
    }

    public string PairDigit4
    {
        get => _pairDigit4;
        set => SetPairDigit(ref _pairDigit4, value, nameof(PairDigit4));
    }

    public string PairDigit5
    {
        get => _pairDigit5;
        set => SetPairDigit(ref _pairDigit5, value, nameof(PairDigit5));
    }

    /// <summary>
    /// The icon text and background are derived from this exact string, so they switch only when
    /// the text becomes or stops being the paired label.
    /// </summary>
    public string VibeLinkStatusText
    {
        get => _vibeLinkStatusText;
        private set
        {
            if (SetProperty(ref _vibeLinkStatusText, value))
            {
                OnPropertyChanged(nameof(PairStatusIconText));
                OnPropertyChanged(nameof(PairStatusIconBackground));
            }
        }
    }

    public string PairStatusIconText => VibeLinkStatusText == "已配对" ? "\uE73E" : "\uE711";

    public string PairStatusIconBackground => VibeLinkStatusText == "已配对" ? "#30D158" : "#FF6B6B";

    public string LastSyncText
    {
        get => _lastSyncText;
        private set => SetProperty(ref _lastSyncText, value);
    }

    public string PairIdText
    {
        get => _pairIdText;
        private set => SetProperty(ref _pairIdText, value);
    }

    public string CodexHookStatus
    {
        get => _codexHookStatus;
        private set => SetProperty(ref _codexHookStatus, value);
    }

    public string ClaudeHookStatus
    {
        get => _claudeHookStatus;
        private set => SetProperty(ref _claudeHookStatus, value);
    }

    public string DebugMessage
    {
        get => _debugMessage;
        private set => SetProperty(ref _debugMessage, value);
    }

    public int SelectedDebugStateIndex
    {
        get => _selectedDebugStateIndex;
        set => SetProperty(ref _selectedDebugStateIndex, value);
    }

    public bool ShouldPromptBeforeClose => IsPaired;

    /// <summary>
    /// Returns false when the user declines the close dialog, leaving pairing intact; otherwise
    /// disconnects, where a failing server call is swallowed, and returns true.
    /// </summary>
    public async Task<bool> ConfirmDisconnectForCloseAsync()
    {
        if (!await _dialogService.ConfirmCloseAsync())
        {
            return false;
        }

        DebugMessage = "正在断开连接...";
        await DisconnectPairAsync();
        return true;
    }

    /// <summary>
    /// Does nothing when a poll is already running, the remote-disconnect dialog is open, or the
    /// machine is unpaired; only VibeLinkDisconnectedException changes state, and any other failure
    /// is swallowed.
    /// </summary>
    public async Task PollPairStatusAsync()
    {
        var credentials = _config.Credentials;
        if (_isCheckingPairStatus || _isShowingRemoteDisconnectDialog || credentials is null)
        {
            return;
        }

        // Set before the await so a poll started while this one is pending returns early; the
        // finally block clears it even on failure.
        _isCheckingPairStatus = true;
        try
        {
            await _vibeLinkClient.CheckPairStatusAsync(credentials);
        }
        catch (VibeLinkDisconnectedException disconnected)
        {
            await HandleRemoteDisconnectAsync(disconnected.Message);
        }
        catch
        {
            // The user-triggered actions still surface explicit network errors.
        }
        finally
        {
            _isCheckingPairStatus = false;
        }
    }

    private async Task PairAsync()
    {
        await RunUiActionAsync(async () =>
        {
            // If the claim throws, nothing is saved and RunUiActionAsync shows the error;
            // SetCredentials writes to disk before ReloadConfig reads the file back, so the reload
            // sees the new pair.
            var code = PairCode.Trim().ToUpperInvariant();
            var credentials = await _vibeLinkClient.ClaimPairingCodeAsync(code);
            _config.SetCredentials(credentials, code);
            ReloadConfig();
            SetPairCode(code);
            DebugMessage = "已配对 iPhone，可以同步 Windows 状态。";
            Refresh();
        });
    }

    /// <summary>
    /// Not wrapped in RunUiActionAsync; declining the dialog leaves everything unchanged, and
    /// server errors are swallowed inside DisconnectPairAsync.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (!await _dialogService.ConfirmDisconnectAsync())
        {
            return;
        }

        await DisconnectPairAsync();
        DebugMessage = "已断开 VibeLink。";
        Refresh();
    }

    private async Task PublishAsync()
    {
        await RunUiActionAsync(async () =>
        {
            // The publisher's returned text is shown as is; Refresh then rebuilds LastSyncText
            // from the reloaded config.
            var result = await _publisher.PublishCurrentAsync();
            DebugMessage = result;
            ReloadConfig();
            Refresh();
        });
    }

    private async Task CheckVibeLinkAsync()
    {
        await RunUiActionAsync(async () =>
        {
            // When unpaired no network call is made and only the config path is shown; a
            // disconnected response from the check reaches HandleRemoteDisconnectAsync through
            // RunUiActionAsync.
            if (_config.Credentials is { } credentials)
            {
                await _vibeLinkClient.CheckPairStatusAsync(credentials);
                DebugMessage = "VibeLink 连接正常。";
            }
            else
            {
                DebugMessage = $"已读取配置：{VibeLinkConfig.ConfigPath}";
            }
            Refresh();
        });
    }

    private async Task DebugPushAsync()
    {
        await RunUiActionAsync(async () =>
        {
            // Sends the state name picked by SelectedDebugStateIndex instead of the current
            // sessions.
            var result = await _publisher.PublishDebugAsync(SelectedDebugState());
            DebugMessage = result;
            ReloadConfig();
            Refresh();
        });
    }

    private void RefreshFromCommand()
    {
        Refresh();
        DebugMessage = $"已读取配置：{VibeLinkConfig.ConfigPath}";
    }

    /// <summary>
    /// Refresh runs after Clear so both summaries are rebuilt from the emptied store.
    /// </summary>
    private void ClearState()
    {
        _stateStore.Clear();
        Refresh();
        DebugMessage = "已清空本地状态。";
    }

    private void CheckHooks()
    {
        RefreshHookStatus();
        DebugMessage = "已检查 hook 状态。";
    }

    /// <summary>
    /// Hook status is refreshed only when installation succeeds; any exception becomes a message
    /// instead of propagating out of the command.
    /// </summary>
    private void InstallHooks()
    {
        try
        {
            _hookInstaller.Install();
            RefreshHookStatus();
            DebugMessage = "Codex / Claude hook 已安装。";
        }
        catch (Exception error)
        {
            DebugMessage = $"hook 安装失败：{error.Message}";
        }
    }

    private void UninstallHooks()
    {
        try
        {
            _hookInstaller.Uninstall();
            RefreshHookStatus();
            DebugMessage = "VibeLink hook 已卸载。";
        }
        catch (Exception error)
        {
            DebugMessage = $"hook 卸载失败：{error.Message}";
        }
    }

    private async Task CopyHooksAsync()
    {
        // A false result from the dialog service is reported as clipboard access failure.
        if (await _dialogService.TrySetClipboardTextAsync(_hookInstaller.BuildHookSnippet()))
        {
            DebugMessage = "hook 配置片段已复制。";
        }
        else
        {
            DebugMessage = "无法访问剪贴板。";
        }
    }

    /// <summary>
    /// The progress message is replaced by the action's own message on success; the disconnect
    /// catch must stay first because the general catch would otherwise take that exception, and the
    /// failure branch refreshes so the display matches what was saved.
    /// </summary>
    private async Task RunUiActionAsync(Func<Task> action)
    {
        try
        {
            DebugMessage = "正在处理...";
            await action();
        }
        catch (VibeLinkDisconnectedException disconnected)
        {
            await HandleRemoteDisconnectAsync(disconnected.Message);
        }
        catch (Exception error)
        {
            DebugMessage = error.Message;
            Refresh();
        }
    }

    /// <summary>
    /// Clears credentials locally without calling the server; the flag stays set while the dialog
    /// is awaited so PollPairStatusAsync skips polling until the user dismisses it.
    /// </summary>
    private async Task HandleRemoteDisconnectAsync(string message)
    {
        _isShowingRemoteDisconnectDialog = true;
        _config.ClearCredentials();
        ReloadConfig();
        SetPairCode(string.Empty);
        DebugMessage = message;
        Refresh();
        await _dialogService.ShowRemoteDisconnectAsync(message);
        _isShowingRemoteDisconnectDialog = false;
    }

    /// <summary>
    /// When paired, first tells the server the desktop side is disconnecting; local credentials are
    /// cleared and saved whether or not that call succeeds, and when unpaired only the local clear
    /// runs.
    /// </summary>
    private async Task DisconnectPairAsync()
    {
        if (_config.Credentials is { } credentials)
        {
            try
            {
                await _vibeLinkClient.DisconnectPairAsync(credentials, "desktop");
            }
            catch
            {
                // Still clear local credentials so this machine can be re-paired.
            }
        }

        _config.ClearCredentials();
        ReloadConfig();
        SetPairCode(string.Empty);
        Refresh();
    }

    private void Refresh()
    {
        // Reloads first so pairing, last publish time and state directory reflect the file and
        // environment.
        ReloadConfig();
        var sessions = _stateStore.ReadSessions();
        CodexSummary.Update(sessions, "Codex");
        ClaudeSummary.Update(sessions, "Claude Code");

        IsPaired = _config.IsPaired;
        // Digits are overwritten only when paired, so characters the user has typed while unpaired
        // survive a refresh.
        if (_config.IsPaired)
        {
            SetPairCode(_config.PairCode ?? "");
        }
        VibeLinkStatusText = _config.IsPaired ? "已配对" : "未配对";
        // Example: paired with LastPublishedAt set shows the time converted to local and formatted
        // HH:mm:ss; paired without it shows the ready message; unpaired shows the prompt.
        LastSyncText = _config.IsPaired
            ? _config.LastPublishedAt is { } when
                ? $"已绑定 iPhone。最后同步：{when.ToLocalTime():HH:mm:ss}"
                : "已绑定 iPhone，可以同步状态。"
            : "请先输入 iPhone 配对码绑定这台 Windows 电脑。";
        PairIdText = _config.IsPaired ? $"Pair ID: {_config.PairId}" : "Pair ID: 未配对";
        RefreshHookStatus();
    }

    private void RefreshHookStatus()
    {
        var status = _hookInstaller.Status();
        CodexHookStatus = status.CodexInstalled ? "已安装" : "未安装";
        ClaudeHookStatus = status.ClaudeInstalled ? "已安装" : "未安装";
    }

    /// <summary>
    /// Copies each persisted property into the shared instance; a property added to VibeLinkConfig
    /// must also be copied here or the collaborators keep stale values.
    /// </summary>
    private void ReloadConfig()
    {
        var loaded = VibeLinkConfig.Load();
        _config.PairId = loaded.PairId;
        _config.PairSecret = loaded.PairSecret;
        _config.PairCode = loaded.PairCode;
        _config.LastPublishedAtUnix = loaded.LastPublishedAtUnix;
        _config.StateDirectory = loaded.StateDirectory;
        _config.ServiceUrl = loaded.ServiceUrl;
        _config.ServiceSecret = loaded.ServiceSecret;
    }

    /// <summary>
    /// Programmatic fill; the flag stops each digit setter from raising PairCode and CanPair six
    /// times over, and they are raised once at the end.
    /// </summary>
    private void SetPairCode(string code)
    {
        _isUpdatingPairDigits = true;
        // Example: "AB12" fills digits 0 to 3 and clears 4 and 5; each character still passes
        // through CleanPairDigit, so a lowercase letter becomes uppercase and a symbol becomes
        // empty.
        PairDigit0 = code.Length > 0 ? code[0].ToString() : "";
        PairDigit1 = code.Length > 1 ? code[1].ToString() : "";
        PairDigit2 = code.Length > 2 ? code[2].ToString() : "";
        PairDigit3 = code.Length > 3 ? code[3].ToString() : "";
        PairDigit4 = code.Length > 4 ? code[4].ToString() : "";
        PairDigit5 = code.Length > 5 ? code[5].ToString() : "";
        _isUpdatingPairDigits = false;
        OnPropertyChanged(nameof(PairCode));
        OnPropertyChanged(nameof(CanPair));
        _pairCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The value is cleaned before comparison, so typing "a" into a box already holding "A" is no
    /// change and raises nothing.
    /// </summary>
    private void SetPairDigit(ref string field, string value, string propertyName)
    {
        var digit = CleanPairDigit(value);
        if (SetProperty(ref field, digit, propertyName))
        {
            if (_isUpdatingPairDigits)
            {
                return;
            }

            OnPropertyChanged(nameof(PairCode));
            OnPropertyChanged(nameof(CanPair));
            _pairCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Example: boxes A, B, 1, 2, 3 and one empty give a five-character code, so pairing stays
    /// disabled.
    /// </summary>
    public bool CanPair => !IsPaired && PairCode.Length == 6;

    /// <summary>
    /// Indexes outside 0 to 5 are ignored.
    /// </summary>
    public void SetPairDigit(int index, string value)
    {
        switch (index)
        {
            case 0:
                PairDigit0 = value;
                break;
            case 1:
                PairDigit1 = value;
                break;
            case 2:
                PairDigit2 = value;
                break;
            case 3:
                PairDigit3 = value;
                break;
            case 4:
                PairDigit4 = value;
                break;
            case 5:
                PairDigit5 = value;
                break;
        }
    }

    /// <summary>
    /// Empty boxes contribute nothing, so the length counts filled boxes rather than positions:
    /// five filled boxes with a gap in the middle still give length 5.
    /// </summary>
    private string PairCode => PairDigit0 + PairDigit1 + PairDigit2 + PairDigit3 + PairDigit4 + PairDigit5;

    private string SelectedDebugState()
    {
        return SelectedDebugStateIndex switch
        {
            0 => "permission",
            1 => "attention",
            2 => "blocked",
            3 => "working",
            4 => "done",
            5 => "idle",
            _ => "permission",
        };
    }

    private static string CleanPairDigit(string value)
    {
        // Uppercasing comes before the filter so lowercase letters pass the A to Z test; example:
        // " a7" becomes "A" and "-" becomes an empty string.
        return new string(value.Trim().ToUpperInvariant().Where(IsAsciiLetterOrDigit).Take(1).ToArray());
    }

    private static bool IsAsciiLetterOrDigit(char value)
    {
        return value is >= 'A' and <= 'Z' or >= '0' and <= '9';
    }
}

/// <summary>
/// Per-agent session counts, stored as strings for direct display.
/// </summary>
public sealed class SessionSummaryViewModel : ViewModelBase
{
    private string _total = "0";
    private string _working = "0";
    private string _permission = "0";
    private string _attention = "0";
    private string _error = "0";
    private string _done = "0";
    public string Total
    {
        get => _total;
        private set => SetProperty(ref _total, value);
    }

    public string Working
    {
        get => _working;
        private set => SetProperty(ref _working, value);
    }

    public string Permission
    {
        get => _permission;
        private set => SetProperty(ref _permission, value);
    }

    public string Attention
    {
        get => _attention;
        private set => SetProperty(ref _attention, value);
    }

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public string Done
    {
        get => _done;
        private set => SetProperty(ref _done, value);
    }

    internal void Update(IEnumerable<SessionSnapshot> sessions, string agent)
    {
        // Materialized once so the six counts below do not re-enumerate the source; states outside
        // the listed ones count only toward Total, and blocked and error both add to Error.
        var matchingSessions = sessions.Where(session => IsMatchingAgent(session.Agent, agent)).ToArray();
        Total = matchingSessions.Length.ToString();
        Working = Count(matchingSessions, "working");
        Permission = Count(matchingSessions, "permission");
        Attention = Count(matchingSessions, "attention");
        Error = matchingSessions.Count(session => session.State is "blocked" or "error").ToString();
        Done = Count(matchingSessions, "done");
    }

    /// <summary>
    /// Case-insensitive: a label containing "claude", such as "Claude Code", matches session agents
    /// containing "claude"; any other label matches agents containing "codex".
    /// </summary>
    private static bool IsMatchingAgent(string sessionAgent, string agent)
    {
        var normalizedSessionAgent = sessionAgent.ToLowerInvariant();
        return agent.ToLowerInvariant().Contains("claude")
            ? normalizedSessionAgent.Contains("claude")
            : normalizedSessionAgent.Contains("codex");
    }

    private static string Count(IEnumerable<SessionSnapshot> sessions, string state)
    {
        return sessions.Count(session => session.State == state).ToString();
    }
}
