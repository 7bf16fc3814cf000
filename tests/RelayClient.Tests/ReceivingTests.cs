/*
 * Exercises AckService, MessageReceiver and MessageDispatcher with test doubles instead of a live
 * connection. ScriptedSocket hands out its messages in order, null included, then blocks until its
 * token is cancelled; the two recorders keep whatever reaches them.
 */
using RelayClient.Ack;
using RelayClient.Communication.Interfaces;
using RelayClient.Models;
using RelayClient.Receiving;
using RelayClient.Receiving.Interfaces;

namespace RelayClient.Tests;

/// <summary>
/// The error paths of the receiving side, on a socket that plays back given messages.
/// </summary>
public class ReceivingTests
{
    private sealed class ScriptedSocket(params string?[] messages) : IWebSocketClient
    {
        private readonly Queue<string?> _messages = new(messages);

        public bool IsOpen => true;

        public async Task<string> ReceiveAsync(CancellationToken token)
        {
            if (_messages.Count > 0)
                return _messages.Dequeue()!;
            // With nothing left, this blocks until cancellation and throws
            // OperationCanceledException, so under CancellationToken.None it never returns.
            await Task.Delay(Timeout.Infinite, token);
            return null!;
        }

        public Task ConnectAsync(Uri uri, string tokenJwt, CancellationToken token) => Task.CompletedTask;
        public Task SendAsync(string message, CancellationToken token) => Task.CompletedTask;
        public Task CloseAsync(CancellationToken token) => Task.CompletedTask;
    }

    private sealed class RecordingDispatcher : IMessageDispatcher
    {
        public readonly List<BaseFrame> Frames = new();

        public Task DispatchAsync(BaseFrame frame, CancellationToken cancellationToken)
        {
            Frames.Add(frame);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Records each payload before failing with the given exception, so a test sees the call even
    /// when it threw.
    /// </summary>
    private sealed class RecordingDataService(Exception? failure = null) : IDataService
    {
        public readonly List<DataStreamMessage> Payloads = new();

        public Task ProcessAsync(DataStreamMessage rawPayload, CancellationToken cancellationToken)
        {
            Payloads.Add(rawPayload);
            return failure == null ? Task.CompletedTask : Task.FromException(failure);
        }
    }

    [Fact]
    public async Task Ack_FailsOnAnotherFrame_AndOnSilence_ButTheCallersCancellationThrows()
    {
        // A frame of another type is not an ack, so the wait reports failure.
        var (ok, _) = await new AckService(new ScriptedSocket("{\"Type\":\"heartbeat\"}")).WaitForAckAsync(CancellationToken.None);
        Assert.False(ok);

        // The socket stays silent and the token never fires, so this false result has to come from
        // a time limit inside the wait itself.
        var silence = await new AckService(new ScriptedSocket()).WaitForAckAsync(CancellationToken.None);
        Assert.False(silence.success);

        // When the caller's own token is cancelled, the wait throws instead of returning false.
        using var cancelled = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new AckService(new ScriptedSocket()).WaitForAckAsync(cancelled.Token));
    }

    [Fact]
    public async Task Receiver_SkipsBadJson_AndStopsWhenTheServerCloses()
    {
        var dispatcher = new RecordingDispatcher();

        // The bad JSON is skipped, the heartbeat dispatched, and the null read treated as a closed
        // server that ends StartAsync; WaitAsync fails the test after 5 seconds if the loop keeps
        // running.
        await new MessageReceiver(new ScriptedSocket("not json", "{\"Type\":\"heartbeat\"}", null), dispatcher)
            .StartAsync(CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("heartbeat", Assert.Single(dispatcher.Frames).Type);
    }

    [Fact]
    public async Task Dispatcher_PassesOnlyValidBusinessFrames_AndSurvivesAFailingOne()
    {
        var dataService = new RecordingDataService(new InvalidOperationException("device down"));
        var dispatcher = new MessageDispatcher(dataService);

        // A business frame without payload and a heartbeat with one are both dropped.
        await dispatcher.DispatchAsync(new BaseFrame { Type = "business" }, CancellationToken.None);
        await dispatcher.DispatchAsync(new BaseFrame { Type = "heartbeat", RawPayload = new DataStreamMessage() }, CancellationToken.None);
        Assert.Empty(dataService.Payloads);

        // The data service throws here, yet DispatchAsync completes and the payload was still
        // handed over.
        await dispatcher.DispatchAsync(new BaseFrame { Type = "business", RawPayload = new DataStreamMessage() }, CancellationToken.None);
        Assert.Single(dataService.Payloads);
    }
}
