// Stand-in for the point-of-sale terminal: how it runs a plug-in's code, as its UI thread would.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// The synchronization context that plug-in code runs in. It counts the async void handlers started
    /// in it and the work posted to it, so the terminal can wait until they are done, and keeps what
    /// those handlers throw, as a UI dispatcher would surface it. Only what the call itself throws reaches the
    /// terminal's caller: what a handler throws after the call has returned comes too late to stop the action.
    /// </summary>
    internal sealed class PluginCallContext : SynchronizationContext
    {
        private readonly object _lock = new object();
        private int _pending;

        public List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>
        /// Runs the action here, waits for what it started and returns what was thrown; <paramref name="thrown"/> is
        /// what the action itself threw.
        /// </summary>
        public static List<Exception> Run(Action action, TimeSpan timeout, out Exception thrown)
        {
            thrown = null;
            var context = new PluginCallContext();
            var previous = Current;

            SetSynchronizationContext(context);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                thrown = ex;
                context.Add(ex);
            }
            finally
            {
                SetSynchronizationContext(previous);
            }

            context.Wait(timeout);

            return context.Errors;
        }

        public override void OperationStarted() => Change(1);

        public override void OperationCompleted() => Change(-1);

        public override void Post(SendOrPostCallback callback, object state)
        {
            Change(1);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var previous = Current;

                SetSynchronizationContext(this);
                try
                {
                    callback(state);
                }
                catch (Exception ex)
                {
                    Add(ex);
                }
                finally
                {
                    SetSynchronizationContext(previous);
                    Change(-1);
                }
            });
        }

        private void Add(Exception ex)
        {
            lock (_lock)
                Errors.Add(ex);
        }

        private void Change(int delta)
        {
            lock (_lock)
            {
                _pending += delta;
                Monitor.PulseAll(_lock);
            }
        }

        private void Wait(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;

            lock (_lock)
            {
                for (var left = until - DateTime.UtcNow; _pending > 0 && left > TimeSpan.Zero; left = until - DateTime.UtcNow)
                    Monitor.Wait(_lock, left);

                if (_pending > 0)
                    Errors.Add(new TimeoutException("The plug-in did not finish in time."));
            }
        }
    }
}
