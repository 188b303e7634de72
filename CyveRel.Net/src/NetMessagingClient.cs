/*
 * Runs a background receive loop over the client's stream and raises Message for each incoming
 * frame. The loop starts from Start or when the status reaches ConnectedToPeer. A shared
 * cancellation source keeps it to one loop at a time, and releasing the client cancels that
 * source.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using CyveRel.Core;

namespace CyveRel.Net;

public class NetMessagingClient : NetClient
{
    private CancellationTokenSource? _cts;

    public event EventHandler<NetMessage>? Message;

    public NetMessagingClient(IPEndPoint hostEndPoint) : base(hostEndPoint, false) {}

    public void Start()
    {
        StartReceivingAsync().Forget();
    }

    private void Stop()
    {
        // Clearing _cts also lets a later start create a new loop.
        var cts = Interlocked.Exchange(ref _cts, null);
        if(cts == null) return;

        cts.CancelSafe();
    }

    protected override void ReleaseClient()
    {
        Stop();
        base.ReleaseClient();
    }

    protected override void OnStatusChanged(EventArgs e)
    {
        base.OnStatusChanged(e);
        if(Status == ConnectionStatus.ConnectedToPeer)
        {
            StartReceivingAsync().Forget();
        }
    }

    /// <summary>
    /// Handlers run on the receive loop, and the message is disposed as soon as they return, so
    /// they must not keep it.
    /// </summary>
    protected virtual void OnMessage(NetMessage message)
    {
        Message?.Invoke(this, message);
    }

    private async Task StartReceivingAsync()
    {
        // One receiving loop per connection: while one runs, a second start leaves it alone.
        var cts = new CancellationTokenSource();
        if(Interlocked.CompareExchange(ref _cts, cts, null) != null) return;
        var token = cts.Token;
        while(!token.IsCancellationRequested)
        {
            try
            {
                var message = await NetMessage.ReceiveMessageAsync(Stream, token).ConfigureAwait(false);
                try
                {
                    OnMessage(message);
                }
                finally
                {
                    message?.Dispose();
                }
            }
            catch(Exception)
            {
                // A failure after cancellation is the expected end of a stopped loop; any other
                // failure drops the connection.
                if(!token.IsCancellationRequested) Disconnect();
                break;
            }
        }
    }
}
