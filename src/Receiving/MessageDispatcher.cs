/*
 * Routes each parsed frame. Frames of any type other than business are logged and dropped, and
 * business frames that fail IsValid are logged with their errors and dropped. Valid frames have
 * their raw payload handed to the data service. An exception from processing is logged and
 * swallowed unless the token has been cancelled, in which case it propagates.
 */
using RelayClient.Logger;
using RelayClient.Models;
using RelayClient.Receiving.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Receiving
{
    /// <summary>
    /// Sends valid business frames to the data service; other frame types are only logged.
    /// </summary>
    public class MessageDispatcher : IMessageDispatcher
    {
        private readonly IDataService _dataService;

        public MessageDispatcher(IDataService dataService)
        {
            _dataService = dataService;
        }

        public async Task DispatchAsync(BaseFrame frame, CancellationToken cancellationToken)
        {
            if (frame.Type != "business")
            {
                AppLogger.Technical($"Frame {frame.Type} received, nothing to do");
                return;
            }

            if (!frame.IsValid(out var errors))
            {
                AppLogger.Default($"Invalid business frame: {string.Join(", ", errors)}");
                return;
            }

            try
            {
                // RawPayload is taken as non-null once IsValid has succeeded.
                await _dataService.ProcessAsync(frame.RawPayload!, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A failing frame must not end the receive loop.
                AppLogger.Error(ex, $"Error processing business frame {frame.RawPayload!.Session_Id}");
            }
        }
    }
}
