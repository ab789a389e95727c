using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// Watches one key of the local machine's registry (32-bit view) and raises WatcherEvent when the key, a value or
    /// a subkey below it changes. The key is compared with its last reading once a second (no change notification
    /// exists in Mono's registry).
    /// </summary>
    public class RegistryWatcher : IWatcher
    {
        private const int PollMs = 1000;
        private readonly string _name;
        private Timer _timer;
        private string _lastReading;

        /// <param name="name">The key's path below HKEY_LOCAL_MACHINE.</param>
        public RegistryWatcher(string name)
        {
            _name = name;
        }

        public event EventHandler WatcherEvent;

        public void Start()
        {
            lock (this)
            {
                if (_timer != null)
                {
                    return;
                }
                _lastReading = Read();
                _timer = new Timer(Poll, null, PollMs, PollMs);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void Poll(object state)
        {
            string reading = Read();
            lock (this)
            {
                if (_timer == null || reading == _lastReading)
                {
                    return;
                }
                _lastReading = reading;
            }
            var handler = WatcherEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        // The key's whole content (names and values, depth first) as one text; empty when the key is missing.
        private string Read()
        {
            var text = new StringBuilder();
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var key = baseKey.OpenSubKey(_name ?? string.Empty))
                {
                    Append(key, text);
                }
            }
            catch (Exception)
            {
            }
            return text.ToString();
        }

        private static void Append(RegistryKey key, StringBuilder text)
        {
            if (key == null)
            {
                return;
            }
            foreach (string value in key.GetValueNames())
            {
                text.Append(value).Append('=').Append(key.GetValue(value)).Append('\n');
            }
            foreach (string name in key.GetSubKeyNames())
            {
                text.Append('[').Append(name).Append("]\n");
                using (var sub = key.OpenSubKey(name))
                {
                    Append(sub, text);
                }
                text.Append("[/]\n");
            }
        }
    }
}
