using Microsoft.Extensions.Logging;
using FenneRia.Connect.Common;

namespace FenneRia.Connect.Mcp.Mapping;

/// <summary>
/// Adapts one capability call into an MCP tool result: resolve the request-scoped context,
/// enforce the call's governance, run the capability, shape the outcome, and log the
/// outcome metadata. Unhandled exceptions become a generic error: no paths, handles, or stacks
/// reach the host.
/// </summary>
internal sealed class ToolInvocation
{
    private readonly ILogger _logger;
    private readonly Func<CapabilityContext> _contextFactory;
    private readonly CallGovernor _governor;
    private readonly IConnectAuditSink _audit;

    internal ToolInvocation(ILogger logger, Func<CapabilityContext> contextFactory, CallGovernor governor,
        IConnectAuditSink audit)
    {
        _logger = logger;
        _contextFactory = contextFactory;
        _governor = governor;
        _audit = audit;
    }

    /// <summary>
    /// The risk class picks both the timeout budget and the audit label, so a wrong class changes
    /// how long a call may run.
    /// </summary>
    internal async Task<ModelContextProtocol.Protocol.CallToolResult> RunAsync<T>(
        string toolName,
        RiskClass risk,
        Func<CapabilityContext, CancellationToken, Task<CapabilityResult<T>>> body,
        Func<T, string> summarize,
        CancellationToken cancellationToken)
    {
        // The context is created before governance so that even a throttled call is logged and
        // audited with a correlation id.
        var context = _contextFactory();
        var started = System.Diagnostics.Stopwatch.StartNew();

        // Governance first: a refused call never reaches the capability. The slot is released
        // when the call ends, so a host that disconnects without cancelling cannot leak capacity.
        if (!_governor.TryEnter(out var lease, out var throttled))
        {
            _logger.LogWarning("MCP tool {ToolName} throttled: {ErrorCode} {CorrelationId}",
                toolName, throttled!.Code, context.CorrelationId);
            _audit.Record(toolName, risk, throttled.Code.ToString(), started.Elapsed, context);
            return ToolResults.Error(throttled with { CorrelationId = context.CorrelationId });
        }

        // The budget is linked to the host token, so either source cancels the body; the catch
        // filters below tell the two apart.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(Limits.TimeoutFor(risk));
        try
        {
            var outcome = await body(context, budget.Token).ConfigureAwait(false);
            if (!outcome.IsSuccess)
            {
                _logger.LogWarning("MCP tool {ToolName} ({RiskClass}) refused: {ErrorCode} {CorrelationId}",
                    toolName, risk, outcome.Error.Code, context.CorrelationId);
                _audit.Record(toolName, risk, outcome.Error.Code.ToString(), started.Elapsed, context);
                return ToolResults.Error(outcome.Error with { CorrelationId = context.CorrelationId });
            }

            _logger.LogInformation("MCP tool {ToolName} ({RiskClass}) completed in {ElapsedMilliseconds}ms {CorrelationId}",
                toolName, risk, started.ElapsedMilliseconds, context.CorrelationId);
            _audit.Record(toolName, risk, "Ok", started.Elapsed, context);
            // Summarize runs inside the try, so an exception from it is reported as Internal, not
            // as success.
            return ToolResults.Ok(outcome.Value, summarize(outcome.Value));
        }
        catch (OperationCanceledException) when (budget.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // The budget fired, not the host: a bounded, retryable refusal.
            _logger.LogWarning("MCP tool {ToolName} exceeded its {TimeoutSeconds}s budget {CorrelationId}",
                toolName, Limits.TimeoutFor(risk).TotalSeconds, context.CorrelationId);
            _audit.Record(toolName, risk, "Timeout", started.Elapsed, context);
            return ToolResults.Error(new CapabilityError(
                CapabilityErrorCode.TimedOut,
                "The request took too long and was cancelled.", retryable: true,
                remediationHint: "Narrow the request with filters or a smaller limit.",
                correlationId: context.CorrelationId));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The host's cancellation: propagate so the transport answers as cancelled
            // instead of receiving a fabricated success.
            _logger.LogInformation("MCP tool {ToolName} cancelled after {ElapsedMilliseconds}ms {CorrelationId}",
                toolName, started.ElapsedMilliseconds, context.CorrelationId);
            _audit.Record(toolName, risk, "Cancelled", started.Elapsed, context);
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "MCP tool {ToolName} failed after {ElapsedMilliseconds}ms {CorrelationId}",
                toolName, started.ElapsedMilliseconds, context.CorrelationId);
            _audit.Record(toolName, risk, "Internal", started.Elapsed, context);
            return ToolResults.Unexpected(context.CorrelationId);
        }
        finally
        {
            // This runs on every path after admission, including the rethrow, so the concurrency
            // slot is always returned.
            lease.Dispose();
        }
    }
}
