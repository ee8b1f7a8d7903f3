/*
 * Drives WebsocketConnectionLogic on a background task, calling Update with 5 seconds and then
 * waiting 5 seconds, until Dispose cancels the token. Because each tick passes exactly the ping
 * interval, every tick sends a ping.
 */
using System.Diagnostics.CodeAnalysis;
using Shared.Base.Types;

namespace Shared.Websocket;

using Debug;

public class WebsocketConnectionLogicUpdater : IDisposable
{
    private WebsocketConnectionLogic _logic;
    private readonly CancellationTokenSource _cancellationTokenSource;

    public WebsocketConnectionLogicUpdater(WebsocketConnectionLogic logic)
    {
        _logic = logic;
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
    }

    [SuppressMessage("Usage", "VSTHRD105:Avoid method overloads that assume TaskScheduler.Current", Justification = "Not the correct place to fix it")]
    public void Run()
    {
        Task.Run(async () =>
        {
            try
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    _logic.Update(5d);

                    try
                    {
                        // Cancellation during the delay is swallowed so the loop re-checks the
                        // token and exits normally.
                        await Task.Delay(TimeSpan.FromSeconds(5), _cancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException) { }
                }
            }
            catch (IOException)
            {
                // An IOException from sending a ping ends the loop quietly.
                Log.Debug("Connection closed.");
            }
        }, _cancellationTokenSource.Token);
    }
}
