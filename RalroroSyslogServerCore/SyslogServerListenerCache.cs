/*
 * Shares one SyslogServer per port across the process: Open creates and starts a server the first
 * time a port is asked for and returns that same instance afterwards. The first Open also starts a
 * background thread that, every five minutes, purges entries older than fifteen minutes from every
 * listener, and registers a stop hook with Core that stops and forgets all listeners. status moves
 * from Pending to Running to Stopping to Ended, and Open returns null while the hook is stopping.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralroro.SyslogServer.Core
{
    static class SyslogServerListenerCache
    {
        static Dictionary<int, SyslogServer> listeners = new Dictionary<int, SyslogServer>();
        static TaskStatus status = TaskStatus.Pending;
        static System.Threading.Thread listenerCleanThread;
        static internal SyslogServer Open(int port)
        {
            if (status == TaskStatus.Stopping)
                return null;

            // CheckInit runs under the lock so that only one caller can see Pending and start the
            // cleaner thread and the stop hook.
            lock (listeners)
                CheckInit();
            SyslogServer server;
            lock (listeners)
            {
                if (!listeners.ContainsKey(port))
                {
                    // The new server listens on both transports with an accept-all filter. Its
                    // threads start asynchronously, so a bind failure shows up later in
                    // server.Error rather than here.
                    listeners[port] = server = new SyslogServer(port);
                    server.Start();
                }
                server = listeners[port];
            }
            return server;
        }

        static void CheckInit()
        {
            if (status == TaskStatus.Pending)
            {
                listenerCleanThread = new System.Threading.Thread(() =>
                {
                    var when = DateTime.Now;
                    var delta = new TimeSpan(0, 5, 0);
                    // Waking every second lets the thread notice the stop hook quickly; a purge
                    // runs on the first wake after five minutes have passed.
                    while (status == TaskStatus.Running)
                    {
                        System.Threading.Thread.Sleep(1000);
                        if ((DateTime.Now - when) > delta)
                        {
                            // Holding the listeners lock during a purge makes a concurrent Open
                            // wait until the purge ends.
                            lock (listeners)
                            {
                                var threshold = DateTime.Now.AddMinutes(-15);
                                foreach (var listener in listeners.Values)
                                {
                                    listener.PurgeOldEntries(threshold);
                                }
                            }
                            when = DateTime.Now;
                        }
                    }
                });

                // Running is set first, or the thread could find its loop condition false and end.
                status = TaskStatus.Running;
                listenerCleanThread.Start();

                // Stops every server and empties the cache, and passes through Stopping so that
                // Open returns null while this runs.
                Core.HookStop(() =>
                {
                    status = TaskStatus.Stopping;

                    lock (listeners)
                    {
                        foreach (var key in listeners.Keys)
                        {
                            listeners[key].Stop();
                        }
                        listeners.Clear();
                    }

                    status = TaskStatus.Ended;

                    return true;
                });
            }
        }

        internal static IEnumerable<SyslogServer> GetListeners()
        {
            // Returns the dictionary's live value collection, not a copy, so it reflects later
            // Open calls and the stop hook's Clear.
            return listeners.Values;
        }
    }
}
