/*
 * Scanner part that sends a configurable trigger string over a communication channel and collects
 * received bytes until the text ends in CR or LF. It then trims the reply and checks it against
 * failure keywords. Timeouts, channel errors and invalid replies become non-success command
 * results, while cancellation is rethrown. The channel comes from the comm service at
 * initialization and can be swapped later through the comm sink interface.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Component.CodeReader.Abstractions;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.Parts;

namespace Plugin.Component.CodeReader.Parts;

/// <summary>
/// 基于 TCP 通道的触发扫码枪部件；发送触发帧并等待回码帧。
/// </summary>
public sealed class TcpTriggerScanner : PartBase, ICodeReader, ICodeReaderCommSink
{
    private const string TriggerParam = "trigger";
    private const string FailureKeywordsParam = "failureKeywords";
    private const string AutoConnectParam = "autoConnect";
    private const string DefaultTrigger = "T1\\r\\n";   // 字面 T1 + CR LF（JSON 中转义）
    private const string DefaultFailureKeywords = "ERROR";

    /// <summary>
    /// TCP 通信通道。
    /// </summary>
    public ICommChannel Channel { get; private set; } = null!;

    /// <summary>
    /// 部件初始化。
    /// </summary>
    protected override void OnInitialize()
    {
        Channel = Communication.GetChannel(GetPortKey("Channel"));
    }

    /// <summary>
    /// 结构化读码：成功返回扫码值，失败返回 Faulted 命令结果。
    /// </summary>
    public async ValueTask<CodeReadResult> ReadAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The lambda captures this, so the returned result pairs the command outcome with the code
        // ReadCoreAsync produced; it stays empty when no code was read.
        var code = string.Empty;
        var command = await RunCommandAsync("CodeReadFailed", cancellationToken, async ct =>
        {
            var result = await ReadCoreAsync(timeout, ct).ConfigureAwait(false);
            code = result.Code;
            return result.Command;
        }).ConfigureAwait(false);
        return new CodeReadResult(command, code);
    }

    private async ValueTask<EqpCommandResult> ReadAsCommandAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var result = await ReadAsync(timeout, cancellationToken).ConfigureAwait(false);
        return result.Command;
    }

    private async ValueTask<CodeReadResult> ReadCoreAsync(TimeSpan timeout, CancellationToken ct)
    {
        var name = string.IsNullOrWhiteSpace(DisplayName) ? "扫码枪" : DisplayName;
        var timeoutText = FormatTimeout(timeout);

        // Checked before anything is sent, so a zero or negative timeout never triggers the
        // scanner.
        if (timeout <= TimeSpan.Zero)
            return Fail("InvalidTimeout", "扫码超时必须大于零。");

        // 触发帧：参数 trigger（转义 \r \n），默认 T1+CRLF。
        var trigger = Unescape(ReadParam(TriggerParam, DefaultTrigger));
        if (trigger.Length == 0)
            return Fail("CodeReadTriggerEmpty", $"{name}未扫码：触发指令为空，命令未下发。");

        try
        {
            // Only the values false or 0 (any case) disable connecting; when it is enabled, a
            // disconnected channel is connected before the trigger is sent.
            if (ReadAutoConnect() && !Channel.IsConnected)
                await Channel.ConnectAsync(ct).ConfigureAwait(false);

            var raw = await TriggerAndWaitCodeAsync(trigger, timeout, ct).ConfigureAwait(false);
            return Validate(name, raw);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (TimeoutException)
        {
            // Reached when the overall deadline in TriggerAndWaitCodeAsync expires; the message
            // shows the timeout formatted by FormatTimeout.
            return new CodeReadResult(new EqpCommandResult(EqpCommandStatus.Timeout, "CodeReadTimeout", $"{name}未回码：等待超时（{timeoutText}）。", Path, null), string.Empty);
        }
        catch (InvalidOperationException ex)
        {
            // Channel errors arrive as InvalidOperationException; MapFieldMessage keeps the
            // message if it already names the scanner and otherwise substitutes a
            // channel-not-connected text.
            return new CodeReadResult(new EqpCommandResult(EqpCommandStatus.Failed, "CodeReadFailed", MapFieldMessage(name, ex.Message), Path, ex), string.Empty);
        }
    }

    /// <summary>
    /// 发送触发帧后按 \r/\n 成帧读取回码。
    /// 单次接收超时则继续等待，直到回帧、ct 取消或总截止到期。
    /// </summary>
    private async Task<string> TriggerAndWaitCodeAsync(string trigger, TimeSpan timeout, CancellationToken ct)
    {
        await Channel.SendAsync(Encoding.UTF8.GetBytes(trigger), ct).ConfigureAwait(false);
        // Linked to ct, so either caller cancellation or the overall timeout ends the wait; the
        // deadline covers the whole frame, not each chunk.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        var frame = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (deadline.IsCancellationRequested)
                throw new TimeoutException();
            byte[] chunk;
            try
            {
                chunk = await Channel.ReceiveAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Cancellation that came only from the deadline, not from ct, means the total wait
                // expired.
                throw new TimeoutException();
            }
            catch (TimeoutException)
            {
                // A single receive timing out is not fatal; the loop retries until the deadline
                // token is cancelled.
                continue;
            }
            if (chunk.Length == 0)
                continue;
            // One decoder for the whole frame keeps a multi-byte UTF-8 character split across chunks
            // whole.
            var chars = new char[decoder.GetCharCount(chunk, 0, chunk.Length)];
            frame.Append(chars, 0, decoder.GetChars(chunk, 0, chunk.Length, chars, 0));
            var text = frame.ToString();
            // The frame ends when the accumulated text ends in CR or LF; chunks "AB" and "C\r"
            // give "ABC\r", and Validate trims the terminator later.
            if (text.EndsWith('\r') || text.EndsWith('\n'))
                return text;
        }
    }

    /// <summary>构建读码返回。</summary>
    private CodeReadResult Validate(string name, string rawCode)
    {
        // Spaces and tabs are trimmed along with line endings, so a reply of only whitespace and a
        // terminator counts as empty.
        var code = rawCode.Trim('\r', '\n', ' ', '\t');
        if (code.Length == 0)
            return Fail("CodeReadEmpty", $"{name}扫码失败：回码为空。");
        // Keywords can be separated by ASCII or full-width commas and semicolons; with "ERROR;NG",
        // the code "ng-01" matches NG ignoring case and is rejected as invalid.
        var keywords = ReadParam(FailureKeywordsParam, DefaultFailureKeywords)
            .Split([',', ';', '，', '；'])
            .Select(keyword => keyword.Trim())
            .Where(keyword => keyword.Length > 0)
            .ToArray();
        if (keywords.Any(keyword => code.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            return Fail("CodeReadInvalid", $"{name}扫码失败：回码无效。");
        return new CodeReadResult(EqpCommandResult.Succeeded(Path, "Succeeded", code), code);
    }

    /// <summary>读取是否自动连接（默认 true）。</summary>
    private bool ReadAutoConnect()
    {
        var value = ReadParam(AutoConnectParam, "true");
        return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, "0", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>读取部件源参数。</summary>
    private string ReadParam(string key, string fallback = "")
    {
        return Params.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>构建 Faulted CodeReadResult。</summary>
    private CodeReadResult Fail(string code, string message)
        => new(EqpCommandResult.Faulted(Path, code, message), string.Empty);

    private static string MapFieldMessage(string name, string exceptionMessage)
    {
        return exceptionMessage.Contains(name, StringComparison.Ordinal)
            ? exceptionMessage
            : $"{name}未扫码：通道未接通，命令未下发。";
    }

    /// <summary>
    /// Whole seconds print without decimals, as 5000 ms gives 5s; other values keep at most one
    /// decimal, as 1500 ms gives 1.5s.
    /// </summary>
    private static string FormatTimeout(TimeSpan timeout)
        => timeout.TotalSeconds % 1 == 0
            ? $"{(int)timeout.TotalSeconds}s"
            : $"{timeout.TotalSeconds:0.#}s";

    /// <summary>
    /// Turns the two-character sequences backslash-r and backslash-n in the parameter text into
    /// real CR and LF, so the default becomes T1 followed by CR LF.
    /// </summary>
    private static string Unescape(string text)
        => text.Replace("\\r", "\r", StringComparison.Ordinal)
              .Replace("\\n", "\n", StringComparison.Ordinal);

    /// <summary>显式实现 ICodeReader 能力接口（转发至公开 ReadAsync）。</summary>
    ValueTask<CodeReadResult> ICodeReader.ReadAsync(OperationHandle handle, TimeSpan timeout, CancellationToken ct) => ReadAsync(timeout, ct);

    /// <summary>切换通讯服务与通道；同一引用忽略，null 进入解绑态（无通道，不再发送）。</summary>
    void ICodeReaderCommSink.AttachComm(ICommService? comm)
    {
        if (ReferenceEquals(Communication, comm)) return;
        Communication = comm!;
        Channel = comm?.GetChannel(GetPortKey("Channel"))!;
    }

    string IEquipmentCapability.Reference => Reference;
}
