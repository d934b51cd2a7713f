// Stand-in for Android: the app's main thread and its message queue (the main Looper). The host runs it; other
// threads post to it (Handler.Post, RunOnUiThread). Layout passes and activity transitions run as messages too.
using System;
using System.Collections.Generic;
using System.Threading;

namespace AndroidStub
{
    public static class MainThread
    {
        sealed class Message
        {
            internal long Due;
            internal long Seq;
            internal Action Action;
        }

        static readonly object _gate = new object();
        static readonly List<Message> _queue = new List<Message>();
        static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        static Thread _thread;
        static long _seq;
        static bool _busy;
        static int _background;
        static readonly List<Exception> _crashes = new List<Exception>();

        public static bool IsCurrent => Thread.CurrentThread == _thread;

        internal static long Now => _clock.ElapsedMilliseconds;

        /// <summary>Starts the main thread once; later calls do nothing.</summary>
        public static void Start()
        {
            lock (_gate)
            {
                if (_thread != null)
                    return;
                _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
                _thread.Start();
            }
        }

        public static void Post(Action action, long delayMs = 0)
        {
            lock (_gate)
            {
                _queue.Add(new Message { Due = Now + Math.Max(0, delayMs), Seq = _seq++, Action = action });
                _queue.Sort((a, b) => a.Due != b.Due ? a.Due.CompareTo(b.Due) : a.Seq.CompareTo(b.Seq));
                Monitor.PulseAll(_gate);
            }
        }

        /// <summary>Runs the action on a worker thread; WaitIdle waits for it (Android work the system runs in the
        /// background for the app, such as filtering).</summary>
        internal static void RunInBackground(Action action)
        {
            lock (_gate)
                _background++;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    lock (_gate)
                        _crashes.Add(exception);
                }
                finally
                {
                    lock (_gate)
                    {
                        _background--;
                        Monitor.PulseAll(_gate);
                    }
                }
            });
        }

        /// <summary>Runs the action now when called on the main thread, else posts it.</summary>
        internal static void RunOrPost(Action action)
        {
            if (IsCurrent)
                action();
            else
                Post(action);
        }

        static void Loop()
        {
            while (true)
            {
                Message message;
                lock (_gate)
                {
                    while (_queue.Count == 0 || _queue[0].Due > Now)
                    {
                        int wait = _queue.Count == 0 ? Timeout.Infinite : (int)Math.Max(1, _queue[0].Due - Now);
                        Monitor.Wait(_gate, wait);
                    }
                    message = _queue[0];
                    _queue.RemoveAt(0);
                    _busy = true;
                }
                try
                {
                    message.Action();
                }
                catch (Exception exception)
                {
                    lock (_gate)
                        _crashes.Add(exception);
                    Console.Error.WriteLine("[android] uncaught exception on the main thread: " + exception);
                }
                finally
                {
                    lock (_gate)
                    {
                        _busy = false;
                        Monitor.PulseAll(_gate);
                    }
                }
            }
        }

        /// <summary>Exceptions that reached the main loop since the last call (an app crash on Android).</summary>
        public static List<Exception> TakeCrashes()
        {
            lock (_gate)
            {
                var crashes = new List<Exception>(_crashes);
                _crashes.Clear();
                return crashes;
            }
        }

        /// <summary>
        /// Waits until the main thread has nothing to run now nor within horizonMs, and stayed so for a short
        /// quiet time (so that work posted by background threads right after is run too). Gives up after timeoutMs.
        /// </summary>
        public static bool WaitIdle(int horizonMs = 300, int timeoutMs = 10000, int quietMs = 40)
        {
            if (IsCurrent)
                throw new InvalidOperationException("WaitIdle on the main thread");
            long end = Now + timeoutMs;
            long quietSince = -1;
            lock (_gate)
            {
                while (Now < end)
                {
                    bool idle = !_busy && _background == 0 && (_queue.Count == 0 || _queue[0].Due > Now + horizonMs);
                    if (!idle)
                        quietSince = -1;
                    else if (quietSince < 0)
                        quietSince = Now;
                    else if (Now - quietSince >= quietMs)
                        return true;
                    Monitor.Wait(_gate, 5);
                }
            }
            return false;
        }

        /// <summary>Runs the function on the main thread and returns its result (exceptions are rethrown).</summary>
        public static T Invoke<T>(Func<T> function)
        {
            if (IsCurrent)
                return function();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception exception)
                    {
                        error = exception;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error is HostException)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            if (error != null)
                throw new AppCrashException(error);
            return result;
        }

        public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });
    }

    /// <summary>A host action that a person could not do (no such view, view hidden or disabled, no dialog).</summary>
    public sealed class HostException : InvalidOperationException
    {
        public HostException(string message) : base(message)
        {
        }
    }

    /// <summary>An exception thrown by the app's code while the host drove it.</summary>
    public sealed class AppCrashException : Exception
    {
        public AppCrashException(Exception inner) : base("The app crashed: " + inner.GetType().Name + ": " + inner.Message, inner)
        {
        }
    }
}
