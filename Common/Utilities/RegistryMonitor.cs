using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Torritix.Client.Framework.AutoUpdate.Common.Utilities
{
    /// <summary>
    /// Watches a registry key by polling its values, and calls back when they change.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        public enum NotifyCode
        {
            LastSet = 4
        }

        private const int _PollingMilliseconds = 200;
        private readonly string _KeyPath;
        private readonly RegistryKey _BaseKey;
        private readonly Action<NotifyCode> _Callback;
        private readonly object _Lock = new object();
        private Timer _Timer;
        private bool _WatchSubtree;
        private string _Snapshot;

        /// <param name="keyPath">Path of the key under the base key.</param>
        /// <param name="baseKey">Base key; null for LocalMachine in this OS's view.</param>
        /// <param name="callback">Called on a pool thread after each change.</param>
        public RegistryMonitor(string keyPath, RegistryKey baseKey, Action<NotifyCode> callback)
        {
            _KeyPath = keyPath ?? throw new ArgumentNullException(nameof(keyPath));
            _BaseKey = baseKey ?? RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture());
            _Callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        public void Start(bool watchSubtree)
        {
            lock (_Lock)
            {
                _WatchSubtree = watchSubtree;
                _Snapshot = ReadKey();
                _Timer?.Dispose();
                _Timer = new Timer(Poll, null, _PollingMilliseconds, _PollingMilliseconds);
            }
        }

        public void Stop()
        {
            lock (_Lock)
            {
                _Timer?.Dispose();
                _Timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(_Lock))
                return;
            try
            {
                string snapshot = _Timer == null ? _Snapshot : ReadKey();
                if (snapshot == _Snapshot)
                    return;
                _Snapshot = snapshot;
                _Callback(NotifyCode.LastSet);
            }
            finally
            {
                Monitor.Exit(_Lock);
            }
        }

        private string ReadKey()
        {
            using (var key = _BaseKey.OpenSubKey(_KeyPath))
            {
                return Describe(key);
            }
        }

        private string Describe(RegistryKey key)
        {
            if (key == null)
                return string.Empty;
            string values = string.Join(";", key.GetValueNames().Select(name => name + "=" + Format(key.GetValue(name))));
            if (!_WatchSubtree)
                return values;
            return values + string.Concat(key.GetSubKeyNames().Select(name =>
            {
                using (var subKey = key.OpenSubKey(name))
                {
                    return "[" + name + "]" + Describe(subKey);
                }
            }));
        }

        private static string Format(object value)
        {
            return value is byte[] bytes ? Convert.ToBase64String(bytes) : value is string[] strings ? string.Join(",", strings) : Convert.ToString(value);
        }
    }
}
