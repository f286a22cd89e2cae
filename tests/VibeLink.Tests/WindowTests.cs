/*
 * UI tests for the pairing window and its view model. Each test opens a Sandbox in a using block,
 * so the config, hook and state files it writes are cleaned up when the test ends. A test first
 * seeds state with Sandbox.Apply or by writing hook files, then builds a MainWindow or
 * MainWindowViewModel. It then runs commands and checks the displayed text and the files on disk.
 */
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace VibeLink.Windows.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void Window_shows_the_view_model_and_every_button_has_its_command()
    {
        using var sandbox = new Sandbox();
        // The state is written before the window is built, so the Codex card can show one working
        // session without a refresh.
        Sandbox.Apply("Codex", "UserPromptSubmit", """{"session_id":"s1"}""");
        var window = new MainWindow();
        window.Show();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains("未配对", texts);
        Assert.Contains("请先输入 iPhone 配对码绑定这台 Windows 电脑。", texts);
        Assert.Contains("Pair ID: 未配对", texts);
        Assert.Contains(texts, text => text?.StartsWith("Hook EXE 路径") == true);
        Assert.Contains($"已读取配置：{VibeLinkConfig.ConfigPath}", texts);
        var codex = window.GetVisualDescendants().OfType<SessionCard>().First();
        Assert.Equal(("1", "1"), (codex.Total, codex.Working));
        // Exactly ten buttons must have a bound command, so adding or removing a command button
        // changes this count.
        Assert.Equal(10, window.GetVisualDescendants().OfType<Button>().Count(button => button.Command != null));

        var pairButton = window.FindControl<Button>("PairButton")!;
        Assert.False(pairButton.IsEnabled);
        // Looks up the six boxes PairDigit0 to PairDigit5 by name, so renaming them in the layout
        // breaks this lookup.
        var boxes = Enumerable.Range(0, 6).Select(i => window.FindControl<TextBox>($"PairDigit{i}")!).ToArray();
        Assert.All(boxes, box => Assert.True(box.IsEnabled));
        foreach (var box in boxes)
        {
            // Any letter works here. Once all six boxes hold a character, the pair button turns
            // on.
            box.Text = "a";
        }

        Assert.True(pairButton.IsEnabled);
        window.Close();
    }

    [Fact]
    public void Hooks_install_check_and_uninstall_leave_other_tools_hooks()
    {
        using var sandbox = new Sandbox();
        Directory.CreateDirectory(Path.GetDirectoryName(HookInstaller.CodexHooksPath)!);
        File.WriteAllText(HookInstaller.CodexHooksPath, """{"model":"x","hooks":{"Stop":[{"hooks":[{"type":"command","command":"other-tool stop"}]}]}}""");
        var viewModel = new MainWindowViewModel(new FakeDialogs());
        Assert.Equal(("未安装", "未安装"), (viewModel.CodexHookStatus, viewModel.ClaudeHookStatus));

        // Installing twice must not add a second entry. The count of 2 checked below is the other
        // tool's entry plus a single VibeLink entry.
        viewModel.InstallHooksCommand.Execute(null);
        viewModel.InstallHooksCommand.Execute(null);
        Assert.Equal(("已安装", "已安装"), (viewModel.CodexHookStatus, viewModel.ClaudeHookStatus));
        var stop = JsonNode.Parse(File.ReadAllText(HookInstaller.CodexHooksPath))!["hooks"]!["Stop"]!.AsArray();
        Assert.Equal(2, stop.Count);
        var command = stop[1]!["hooks"]![0]!["command"]!.GetValue<string>();
        // The command's last space-separated token is Base64 of UTF-16 text. The decoded script
        // must name the hook event it forwards.
        var script = Encoding.Unicode.GetString(Convert.FromBase64String(command.Split(' ').Last()));
        Assert.Contains("codex-hook Stop", script);
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(HookInstaller.ClaudeSettingsPath))!["hooks"]!["Notification"]);

        viewModel.UninstallHooksCommand.Execute(null);
        // Uninstall followed by check must report both hooks as absent. The other tool's Stop
        // entry and the unrelated "model" key must survive byte for byte, while the emptied
        // UserPromptSubmit key is removed entirely.
        viewModel.CheckHooksCommand.Execute(null);
        Assert.Equal(("未安装", "未安装"), (viewModel.CodexHookStatus, viewModel.ClaudeHookStatus));
        var root = JsonNode.Parse(File.ReadAllText(HookInstaller.CodexHooksPath))!;
        Assert.Equal("x", root["model"]!.GetValue<string>());
        Assert.Equal("""[{"hooks":[{"type":"command","command":"other-tool stop"}]}]""", root["hooks"]!["Stop"]!.ToJsonString());
        Assert.Null(root["hooks"]!["UserPromptSubmit"]);

        // The settings file contains a // comment. Install and uninstall must both report failure
        // and leave the file exactly as written.
        var commented = "{\n  // mine\n  \"model\": \"x\"\n}";
        File.WriteAllText(HookInstaller.ClaudeSettingsPath, commented);
        viewModel.InstallHooksCommand.Execute(null);
        Assert.StartsWith("hook 安装失败", viewModel.DebugMessage);
        viewModel.UninstallHooksCommand.Execute(null);
        Assert.StartsWith("hook 卸载失败", viewModel.DebugMessage);
        Assert.Equal(commented, File.ReadAllText(HookInstaller.ClaudeSettingsPath));
    }

    [Fact]
    public void Refresh_reads_sessions_from_state_and_clear_empties_it()
    {
        using var sandbox = new Sandbox();
        var viewModel = new MainWindowViewModel(new FakeDialogs());
        Sandbox.Apply("Codex", "UserPromptSubmit", """{"session_id":"s1"}""");
        Sandbox.Apply("Claude", "PermissionRequest", """{"session_id":"c1"}""");
        // The view model was built before the state was written, so the counts stay at zero until
        // RefreshCommand rereads the state.
        Assert.Equal("0", viewModel.CodexSummary.Total);

        viewModel.RefreshCommand.Execute(null);
        Assert.Equal(("1", "1"), (viewModel.CodexSummary.Working, viewModel.ClaudeSummary.Permission));

        viewModel.ClearCommand.Execute(null);
        Assert.Equal(("0", "0"), (viewModel.CodexSummary.Total, viewModel.ClaudeSummary.Total));
        // Clear resets both agents' totals to zero and reports this through DebugMessage.
        Assert.Equal("已清空本地状态。", viewModel.DebugMessage);
    }

    [Fact]
    public void Copy_hooks_puts_both_snippets_on_the_clipboard_or_says_it_cannot()
    {
        using var sandbox = new Sandbox();
        var dialogs = new FakeDialogs();
        var viewModel = new MainWindowViewModel(dialogs);
        viewModel.CopyHooksCommand.Execute(null);
        Assert.StartsWith("Codex ~/.codex/hooks.json snippet:", dialogs.Clipboard);
        Assert.Contains("Claude ~/.claude/settings.json snippet:", dialogs.Clipboard);
        Assert.Equal("hook 配置片段已复制。", viewModel.DebugMessage);

        // When clipboard access is unavailable, the command reports the failure in DebugMessage.
        var noClipboard = new MainWindowViewModel(new FakeDialogs(clipboard: false));
        noClipboard.CopyHooksCommand.Execute(null);
        Assert.Equal("无法访问剪贴板。", noClipboard.DebugMessage);
    }

    [Fact]
    public void Config_takes_the_environment_over_the_file_and_survives_a_malformed_file()
    {
        using var sandbox = new Sandbox("http://127.0.0.1:1", "s3cret");
        // The sandbox's service URL and secret come through the environment.
        Assert.Equal(("http://127.0.0.1:1", "s3cret"), (VibeLinkConfig.Load().ServiceUrl, VibeLinkConfig.Load().ServiceSecret));

        var config = VibeLinkConfig.Load();
        // The timestamp must round-trip through save and load to the exact millisecond.
        config.LastPublishedAt = DateTimeOffset.FromUnixTimeMilliseconds(1700000000123);
        config.SetCredentials(new PairCredentials("id", "secret"), "ABC123");
        // These variables are set after the credentials are saved. Load must still prefer them
        // over the values stored in the file.
        Environment.SetEnvironmentVariable("VIBELINK_SERVICE_URL", "http://127.0.0.1:2");
        Environment.SetEnvironmentVariable("VIBELINK_STATE_DIR", sandbox.Root);
        var loaded = VibeLinkConfig.Load();
        Assert.Equal(("id", "secret", "ABC123"), (loaded.PairId, loaded.PairSecret, loaded.PairCode));
        Assert.Equal(("http://127.0.0.1:2", sandbox.Root), (loaded.ServiceUrl, loaded.EffectiveStateDirectory));
        Assert.Equal(1700000000123, loaded.LastPublishedAt!.Value.ToUnixTimeMilliseconds());

        // A file that is not valid JSON must not throw. It loads as unpaired, and the environment
        // URL still applies.
        File.WriteAllText(VibeLinkConfig.ConfigPath, "{ not json");
        var broken = VibeLinkConfig.Load();
        Assert.False(broken.IsPaired);
        Assert.Equal("http://127.0.0.1:2", broken.ServiceUrl);
    }

    [Fact]
    public void Pair_code_keeps_one_clean_character_a_box_and_needs_six_and_no_pair()
    {
        using var sandbox = new Sandbox();
        var viewModel = new MainWindowViewModel(new FakeDialogs());
        // Only the first letter or digit is kept and is upper-cased, so " b7" becomes "B". A lone
        // "-" or an accented "é" leaves the box empty.
        viewModel.SetPairDigit(0, " b7");
        viewModel.SetPairDigit(1, "-");
        viewModel.SetPairDigit(2, "é");
        Assert.Equal(("B", "", ""), (viewModel.PairDigit0, viewModel.PairDigit1, viewModel.PairDigit2));
        for (var index = 1; index < 5; index++)
        {
            viewModel.SetPairDigit(index, "9");
        }

        Assert.False(viewModel.CanPair);
        viewModel.SetPairDigit(5, "z");
        Assert.True(viewModel.CanPair && viewModel.PairCommand.CanExecute(null));

        // Once credentials are saved, a new view model fills the boxes with the stored code. It
        // disables pairing even though all six characters are present.
        VibeLinkConfig.Load().SetCredentials(new PairCredentials("id", "secret"), "ABC123");
        var paired = new MainWindowViewModel(new FakeDialogs());
        Assert.Equal("ABC123", string.Concat(paired.PairDigit0, paired.PairDigit1, paired.PairDigit2, paired.PairDigit3, paired.PairDigit4, paired.PairDigit5));
        Assert.False(paired.CanPair);
        Assert.Equal(("已配对", "Pair ID: id"), (paired.VibeLinkStatusText, paired.PairIdText));
    }

    [Fact]
    public void Session_counts_go_by_agent_and_state()
    {
        // Agent names match without regard to case, so "codex" counts toward Codex, and "Claude
        // Code" selects the "Claude" sessions. State names must match exactly.
        SessionSnapshot Session(string agent, string state) => new() { Agent = agent, State = state };
        var sessions = new[]
        {
            Session("Codex", "working"), Session("Codex", "blocked"), Session("Codex", "error"), Session("codex", "done"),
            Session("Claude", "attention"), Session("Claude", "Done"), Session("Gemini", "working")
        };
        var codex = new SessionSummaryViewModel();
        var claude = new SessionSummaryViewModel();
        codex.Update(sessions, "Codex");
        claude.Update(sessions, "Claude Code");
        // For Codex, blocked and error both count as Error, giving 2. The lowercase-agent done
        // session gives Done 1, out of a Total of 4.
        Assert.Equal(("4", "1", "2", "1"), (codex.Total, codex.Working, codex.Error, codex.Done));
        // Claude's "Done" state is capitalized, so it counts toward Total but not toward Done. The
        // Gemini session belongs to neither summary.
        Assert.Equal(("2", "1", "0"), (claude.Total, claude.Attention, claude.Done));
    }
}
