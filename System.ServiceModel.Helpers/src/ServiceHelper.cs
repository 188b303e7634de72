/*
 * Runs service calls through one channel factory per TChannel type, opening a fresh channel for
 * each attempt and closing it afterwards. Initialize must be called first, and only its first call
 * takes effect. A failing call is retried after a fixed sleep; in the end failure is reported as
 * false or rethrown. ExecuteAsync runs the Action form on the thread pool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace System.ServiceModel
{
    public static class ServiceHelper<TChannel> where TChannel : class
    {
        private static ChannelFactory<TChannel> _channelFactory;

        public static void Initialize(System.ServiceModel.Channels.Binding binding, string address)
        {
            // Later calls keep the first factory, even if they pass a different binding or
            // address.
            if (_channelFactory != null)
                return;

            _channelFactory = new ChannelFactory<TChannel>(binding, new EndpointAddress(address));
        }

        public static bool Execute(Action<TChannel> action, int retryCount = 0, int retryTimeout = 50)
        {
            var attempt = 0;

            while (true)
            {
                TChannel proxy;
                try
                {
                    // Before Initialize the factory is null, so no call is attempted; a factory
                    // throwing ObjectDisposedException is treated the same way.
                    proxy = _channelFactory?.CreateChannel();
                    if (proxy == null)
                        return false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }

                // Channels from ChannelFactory also implement IClientChannel, which is what lets
                // them be closed.
                var channel = (IClientChannel)proxy;
                try
                {
                    action(proxy);
                    channel.CloseGracefully();
                    return true;
                }
                catch
                {
                    channel.CloseGracefully();
                    // With retryCount 2, a call that keeps failing runs three times, sleeping
                    // retryTimeout milliseconds between tries, then returns false.
                    if (attempt < retryCount)
                        Thread.Sleep(retryTimeout);

                    else
                        return false;
                }

                attempt++;
            }
        }

        public static Task<bool> ExecuteAsync(Action<TChannel> action, int retryCount = 0, int retryTimeout = 50)
        {
            // The blocking loop, sleeps included, runs inside the task.
            return Task.Run(() => Execute(action, retryCount, retryTimeout));
        }

        /// <summary>
        /// Same retry loop, but the last failure is rethrown, while a missing or disposed factory
        /// yields default(TResult).
        /// </summary>
        public static TResult Execute<TResult>(Func<TChannel, TResult> func, int retryCount = 0, int retryTimeout = 50)
        {
            var attempt = 0;

            while (true)
            {
                TChannel proxy;
                try
                {
                    proxy = _channelFactory?.CreateChannel();
                    if (proxy == null)
                        return default(TResult);
                }
                catch (ObjectDisposedException)
                {
                    return default(TResult);
                }

                var channel = (IClientChannel)proxy;
                try
                {
                    var result = func(proxy);
                    channel.CloseGracefully();
                    return result;
                }
                catch
                {
                    channel.CloseGracefully();
                    if (attempt < retryCount)
                        Thread.Sleep(retryTimeout);

                    else
                        throw;
                }

                attempt++;
            }
        }
    }
}
