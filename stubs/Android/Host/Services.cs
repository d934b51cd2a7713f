// Stand-in for Android's service manager and broadcast dispatch: services are created, started, bound and destroyed
// on the main thread as Android does; receivers registered at run time or declared by [BroadcastReceiver] +
// [IntentFilter] get the broadcasts whose action they filter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;

namespace AndroidStub
{
    public static class ServiceManager
    {
        sealed class Record
        {
            internal Service Service;
            internal bool Started;
            internal int StartId;
            internal IBinder Binder;
            internal bool BinderRequested;
            internal bool RebindWanted;
            internal Intent BindIntent;
            internal readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
        }

        static readonly Dictionary<Type, Record> _services = new Dictionary<Type, Record>();

        /// <summary>The running services.</summary>
        public static IReadOnlyList<Service> Running
        {
            get
            {
                lock (_services)
                    return _services.Values.Select(r => r.Service).ToList();
            }
        }

        static Type Resolve(Intent intent)
        {
            if (intent.Component != null)
                return intent.Component;
            // An implicit intent here goes to the first declared service whose filter has its
            // action, while Android refuses implicit intents for services with an
            // IllegalArgumentException.
            return intent.Action == null ? null : AppManifest.Components<ServiceAttribute>().FirstOrDefault(t => AppManifest.Filters(t).Contains(intent.Action));
        }

        static Record Find(Type type)
        {
            lock (_services)
                return _services.TryGetValue(type, out Record record) ? record : null;
        }

        static Record Ensure(Type type)
        {
            Record record = Find(type);
            if (record != null)
                return record;
            record = new Record { Service = (Service)Activator.CreateInstance(type) };
            lock (_services)
                _services[type] = record;
            record.Service.AttachBaseContextInternal(new BaseContextImpl());
            record.Service.OnCreate();
            return record;
        }

        internal static ComponentName Start(Context from, Intent intent)
        {
            Type type = Resolve(intent);
            if (type == null)
                return null;
            var copy = new Intent(intent);
            MainThread.Post(() =>
            {
                Record record = Ensure(type);
                record.Started = true;
                // The value that OnStartCommand returns is ignored here, while Android uses it to
                // decide whether to restart the service after its process is killed.
                record.Service.OnStartCommand(copy, 0, ++record.StartId);
            });
            return new ComponentName(from, type);
        }

        internal static bool Stop(Intent intent)
        {
            Type type = Resolve(intent);
            if (type == null || Find(type) == null)
                return false;
            MainThread.Post(() => StopRecord(Find(type)));
            return true;
        }

        internal static void StopSelf(Service service) => MainThread.Post(() => StopRecord(Find(service.GetType())));

        static void StopRecord(Record record)
        {
            if (record == null)
                return;
            record.Started = false;
            DestroyIfUnused(record);
        }

        static void DestroyIfUnused(Record record)
        {
            if (record.Started || record.Connections.Count > 0)
                return;
            lock (_services)
                _services.Remove(record.Service.GetType());
            Notifications.RemoveForeground(record.Service);
            record.Service.OnDestroy();
        }

        internal static bool Bind(Context from, Intent intent, IServiceConnection connection, Bind flags)
        {
            Type type = Resolve(intent);
            if (type == null)
                return false;
            var copy = new Intent(intent);
            MainThread.Post(() =>
            {
                Record record = flags.HasFlag(Android.Content.Bind.AutoCreate) ? Ensure(type) : Find(type);
                if (record == null)
                    return;
                // OnBind runs once per service here, whatever the intent; Android calls it once
                // for each distinct intent, compared as filterEquals does.
                if (!record.BinderRequested)
                {
                    record.BindIntent = copy;
                    record.Binder = record.Service.OnBind(copy);
                    record.BinderRequested = true;
                }
                else if (record.Connections.Count == 0 && record.RebindWanted)
                {
                    record.Service.OnRebind(copy);
                }
                record.Connections.Add(connection);
                if (record.Binder != null)
                    connection.OnServiceConnected(new ComponentName(from, type), record.Binder);
            });
            return true;
        }

        /// <summary>
        /// A connection that was never bound is ignored here, while Android's unbindService throws
        /// IllegalArgumentException for it.
        /// </summary>
        internal static void Unbind(IServiceConnection connection)
        {
            MainThread.Post(() =>
            {
                Record record;
                lock (_services)
                    record = _services.Values.FirstOrDefault(r => r.Connections.Contains(connection));
                if (record == null)
                    return;
                record.Connections.Remove(connection);
                if (record.Connections.Count == 0)
                {
                    record.RebindWanted = record.Service.OnUnbind(record.BindIntent);
                    DestroyIfUnused(record);
                }
            });
        }

        internal static void StartForeground(Service service, int id, Notification notification) => Notifications.Post(id, notification, service);

        internal static void StopForeground(Service service, bool removeNotification)
        {
            if (removeNotification)
                Notifications.RemoveForeground(service);
        }
    }

    public static class Broadcasts
    {
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> _registered = new List<(BroadcastReceiver, IntentFilter, Context)>();

        internal static Intent Register(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_registered)
                _registered.Add((receiver, filter, Host.Application));
            // This is always null here because there are no sticky broadcasts; Android's
            // registerReceiver returns the sticky intent that matches the filter.
            return null;
        }

        internal static void Unregister(BroadcastReceiver receiver)
        {
            lock (_registered)
            {
                if (_registered.RemoveAll(r => r.Receiver == receiver) == 0)
                    throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
            }
        }

        /// <summary>Sends a broadcast as the system would (the host's detach, for instance).</summary>
        public static void Send(Intent intent) => Send(Host.Application, intent);

        internal static void Send(Context from, Intent intent)
        {
            var copy = new Intent(intent);
            MainThread.Post(() => Deliver(copy));
        }

        static void Deliver(Intent intent)
        {
            if (intent.Component != null)
            {
                if (typeof(BroadcastReceiver).IsAssignableFrom(intent.Component))
                    ((BroadcastReceiver)Activator.CreateInstance(intent.Component)).OnReceive(Host.Application, intent);
                return;
            }
            List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers;
            lock (_registered)
                receivers = _registered.Where(r => r.Filter.HasAction(intent.Action)).ToList();
            foreach (var registration in receivers)
                registration.Receiver.OnReceive(registration.Context, intent);
            foreach (Type type in AppManifest.Components<BroadcastReceiverAttribute>())
            {
                if (AppManifest.Filters(type).Contains(intent.Action) && type.GetCustomAttribute<BroadcastReceiverAttribute>().Enabled)
                    ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(Host.Application, intent);
            }
        }
    }
}

namespace Android.Content
{
    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Java.Lang
{
    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }
}
