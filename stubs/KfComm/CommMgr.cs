// Stand-in for the Kingfisher message bus (Agilent.Tlo.Kf.Comm.CommMgr, ICommMgr, CommDir): calls, replies and topics over 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agilent.Tlo.Kf.Comm
{
    /// <summary>Receives a published topic.</summary>
    public delegate void SubscriberFunc(string topic, ArgMap payload);

    /// <summary>The bus as one process sees it.</summary>
    public interface ICommMgr
    {
        /// <summary>The host that serves the bus (this machine).</summary>
        string ServiceHost { get; }

        /// <summary>Calls a method of a service on host (ServiceHost: every service of this stand-in is on 127.0.0.1); exactly one of onReply/onError runs, on a pool thread.
        /// onError gets "No registered service ..." when nobody serves it, "Timeout ..." after timeout ms (0 or less: no limit).</summary>
        void Call(string host, string service, string method, ArgMap args, Action<ArgMap> onReply, Action<string> onError, int timeout);

        /// <summary>Hands the payload to every subscriber of the topic on the bus.</summary>
        void Publish(string topic, ArgMap payload);

        void AddSubscriber(string topic, SubscriberFunc subscriber);

        void RemoveSubscriber(string topic, SubscriberFunc subscriber);

        /// <summary>Serves the named methods under the service name; the first service makes this process listen on the bus port.</summary>
        void AddService(string service, IDictionary<string, Action<ServiceParameters>> methods);

        /// <summary>Stops serving the service; with the last one the process stops listening.</summary>
        void RemoveService(string service);
    }

    /// <summary>One call as its service method gets it: answer it once with Reply or Error (at once or later, from any thread).</summary>
    public class ServiceParameters
    {
        private Action<ArgMap> reply;
        private Action<string> error;
        private int answered;

        internal ServiceParameters(string method, ArgMap args, Action<ArgMap> reply, Action<string> error)
        {
            Method = method;
            Args = args;
            this.reply = reply;
            this.error = error;
        }

        public string Method { get; }

        public ArgMap Args { get; }

        public void Reply(ArgMap result)
        {
            if (Interlocked.Exchange(ref answered, 1) == 0) reply(result);
        }

        public void Error(string message)
        {
            if (Interlocked.Exchange(ref answered, 1) == 0) error(message);
        }
    }

    /// <summary>
    /// The bus: the process that serves a service listens on 127.0.0.1:Port and carries calls and topics for every
    /// process linked to it; other processes keep one link to it (re-linked while they have subscribers).
    /// Wire: one JSON object a line, {"op": call|reply|error|ready|pub|sub|unsub, "id", "service", "method", "topic", "args", "message"}.
    /// </summary>
    public class CommMgr : ICommMgr
    {
        /// <summary>The port when neither the host code (Port) nor the environment variable KF_COMM_PORT sets one.</summary>
        public const int DefaultPort = 47015;

        private static int? port;
        private readonly object sync = new object();
        private readonly Dictionary<string, IDictionary<string, Action<ServiceParameters>>> services = new Dictionary<string, IDictionary<string, Action<ServiceParameters>>>();
        private readonly Dictionary<string, List<SubscriberFunc>> subscribers = new Dictionary<string, List<SubscriberFunc>>();
        private readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
        private readonly List<Connection> clients = new List<Connection>();
        private readonly BlockingCollection<Action> topicQueue = new BlockingCollection<Action>();
        private TcpListener listener;
        private Connection link;
        private bool keepLinked;
        private long nextId;

        public static ICommMgr instance { get; } = new CommMgr();

        /// <summary>The bus port: set by the host code from its own settings, else KF_COMM_PORT, else DefaultPort.</summary>
        public static int Port
        {
            get { return port ?? (int.TryParse(Environment.GetEnvironmentVariable("KF_COMM_PORT"), out int p) ? p : DefaultPort); }
            set { port = value; }
        }

        private CommMgr()
        {
            new Thread(() => { foreach (Action a in topicQueue.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "KfComm topics" }.Start();
            // Re-links a process that subscribes or has established its link, e.g. after the serving process restarts.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(500);
                    bool needed;
                    lock (sync) needed = keepLinked && listener == null && link == null;
                    if (needed) Link();
                }
            }) { IsBackground = true, Name = "KfComm link keeper" }.Start();
        }

        public string ServiceHost { get { return "127.0.0.1"; } }

        public void Call(string host, string service, string method, ArgMap args, Action<ArgMap> onReply, Action<string> onError, int timeout)
        {
            long id = Interlocked.Increment(ref nextId);
            var call = new Pending { Service = service, OnReply = onReply, OnError = onError };
            lock (sync) pending[id] = call;
            if (timeout > 0)
            {
                call.Timer = new Timer(_ => Complete(id, null, "Timeout: no reply from service '" + service + "' to '" + method + "' within " + timeout + " ms"), null, timeout, Timeout.Infinite);
            }

            bool local;
            lock (sync) local = services.ContainsKey(service);
            if (local)
            {
                Serve(service, method, Wire.ToToken(args), result => Complete(id, Wire.Copy(result), null), message => Complete(id, null, message));
                return;
            }
            Connection bus = Link();
            call.Link = bus;
            if (bus == null || !bus.Send(new JObject { ["op"] = "call", ["id"] = id, ["service"] = service, ["method"] = method, ["args"] = Wire.ToToken(args) }))
            {
                Complete(id, null, NoService(service));
            }
        }

        public void Publish(string topic, ArgMap payload)
        {
            bool serving;
            lock (sync) serving = listener != null;
            Connection bus = serving ? null : Link();
            var message = new JObject { ["op"] = "pub", ["topic"] = topic, ["args"] = Wire.ToToken(payload) };
            if (bus == null || !bus.Send(message))
            {
                Deliver(message);
            }
        }

        public void AddSubscriber(string topic, SubscriberFunc subscriber)
        {
            bool first;
            Connection bus;
            lock (sync)
            {
                if (!subscribers.TryGetValue(topic, out List<SubscriberFunc> list)) subscribers[topic] = list = new List<SubscriberFunc>();
                first = list.Count == 0;
                list.Add(subscriber);
                keepLinked = true;
                bus = link;
            }
            if (first && bus != null) bus.Send(new JObject { ["op"] = "sub", ["topic"] = topic });
        }

        public void RemoveSubscriber(string topic, SubscriberFunc subscriber)
        {
            bool last = false;
            Connection bus;
            lock (sync)
            {
                if (subscribers.TryGetValue(topic, out List<SubscriberFunc> list) && list.Remove(subscriber) && list.Count == 0)
                {
                    subscribers.Remove(topic);
                    last = true;
                }
                bus = link;
            }
            if (last && bus != null) bus.Send(new JObject { ["op"] = "unsub", ["topic"] = topic });
        }

        public void AddService(string service, IDictionary<string, Action<ServiceParameters>> methods)
        {
            lock (sync)
            {
                if (listener == null)
                {
                    var l = new TcpListener(IPAddress.Loopback, Port);
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    }
                    l.Start();
                    listener = l;
                    new Thread(() => Accept(l)) { IsBackground = true, Name = "KfComm listener" }.Start();
                }
                services[service] = methods;
            }
        }

        public void RemoveService(string service)
        {
            List<Connection> closing = null;
            lock (sync)
            {
                services.Remove(service);
                if (services.Count == 0 && listener != null)
                {
                    listener.Stop();
                    listener = null;
                    closing = new List<Connection>(clients);
                }
            }
            closing?.ForEach(c => c.Close());
        }

        /// <summary>True when the service answers (here or through the link) within timeout ms.</summary>
        internal bool IsServiceReady(string service, int timeout)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            do
            {
                lock (sync)
                {
                    if (services.ContainsKey(service)) return true;
                }
                Connection bus = Link();
                if (bus != null)
                {
                    long id = Interlocked.Increment(ref nextId);
                    bool ready = false;
                    var answered = new ManualResetEvent(false);
                    lock (sync) pending[id] = new Pending { OnReply = _ => { ready = true; answered.Set(); }, OnError = _ => answered.Set() };
                    if (bus.Send(new JObject { ["op"] = "ready", ["id"] = id, ["service"] = service }))
                    {
                        answered.WaitOne(Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds));
                    }
                    lock (sync) pending.Remove(id);
                    if (ready) return true;
                }
                Thread.Sleep(Math.Max(0, Math.Min(100, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)));
            }
            while (DateTime.UtcNow < deadline);
            return false;
        }

        /// <summary>Links this process to the bus now and keeps it linked.</summary>
        internal void Establish(int? busPort)
        {
            if (busPort.HasValue) Port = busPort.Value;
            lock (sync) keepLinked = true;
            Link();
        }

        private static string NoService(string service)
        {
            return "No registered service '" + service + "' on the bus (127.0.0.1:" + Port + ")";
        }

        // ---- serving side ----

        private void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try { client = l.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (sync)
                {
                    if (listener != l) { client.Close(); return; }
                    clients.Add(new Connection(client, FromClient, c => { lock (sync) clients.Remove(c); }));
                }
            }
        }

        private void FromClient(Connection from, JObject m)
        {
            string op = (string)m["op"];
            long id = m.Value<long?>("id") ?? 0;
            switch (op)
            {
                case "sub": lock (sync) from.Topics.Add((string)m["topic"]); break;
                case "unsub": lock (sync) from.Topics.Remove((string)m["topic"]); break;
                case "pub": Deliver(m); break;
                case "ready":
                    bool ready;
                    lock (sync) ready = services.ContainsKey((string)m["service"]);
                    from.Send(ready ? new JObject { ["op"] = "reply", ["id"] = id, ["args"] = new JObject() }
                                    : new JObject { ["op"] = "error", ["id"] = id, ["message"] = NoService((string)m["service"]) });
                    break;
                case "call":
                    Serve((string)m["service"], (string)m["method"], m["args"],
                          result => from.Send(new JObject { ["op"] = "reply", ["id"] = id, ["args"] = Wire.ToToken(result) }),
                          message => from.Send(new JObject { ["op"] = "error", ["id"] = id, ["message"] = message }));
                    break;
            }
        }

        private void Serve(string service, string method, JToken args, Action<ArgMap> reply, Action<string> error)
        {
            IDictionary<string, Action<ServiceParameters>> methods;
            lock (sync) services.TryGetValue(service, out methods);
            Action<ServiceParameters> action;
            if (methods == null)
            {
                error(NoService(service));
                return;
            }
            if (!methods.TryGetValue(method, out action))
            {
                error("Service '" + service + "' has no method '" + method + "'");
                return;
            }
            var parameters = new ServiceParameters(method, (ArgMap)Wire.FromToken(args ?? JValue.CreateNull()), reply, error);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { action(parameters); }
                catch (Exception ex) { parameters.Error(ex.Message); }
            });
        }

        /// <summary>A published topic: to the subscribers in this process and, when serving, to every linked subscriber.</summary>
        private void Deliver(JObject m)
        {
            string topic = (string)m["topic"];
            List<SubscriberFunc> local;
            List<Connection> remote;
            lock (sync)
            {
                local = subscribers.TryGetValue(topic, out List<SubscriberFunc> list) ? new List<SubscriberFunc>(list) : null;
                remote = listener == null ? new List<Connection>() : clients.Where(c => c.Topics.Contains(topic)).ToList();
            }
            remote.ForEach(c => c.Send(m));
            if (local != null)
            {
                JToken args = m["args"];
                topicQueue.Add(() =>
                {
                    foreach (SubscriberFunc f in local)
                    {
                        try { f(topic, (ArgMap)Wire.FromToken(args ?? JValue.CreateNull())); }
                        catch (Exception ex) { Trace.WriteLine("KfComm: subscriber of '" + topic + "' failed: " + ex); }
                    }
                });
            }
        }

        // ---- calling side ----

        private class Pending
        {
            public string Service;
            public Connection Link;
            public Action<ArgMap> OnReply;
            public Action<string> OnError;
            public Timer Timer;
        }

        private void Complete(long id, ArgMap result, string error)
        {
            Pending call;
            lock (sync)
            {
                if (!pending.TryGetValue(id, out call)) return;
                pending.Remove(id);
            }
            call.Timer?.Dispose();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (error == null) call.OnReply(result);
                    else call.OnError(error);
                }
                catch (Exception ex) { Trace.WriteLine("KfComm: reply callback failed: " + ex); }
            });
        }

        private void FromBus(Connection from, JObject m)
        {
            long id = m.Value<long?>("id") ?? 0;
            switch ((string)m["op"])
            {
                case "pub": Deliver(m); break;
                case "reply": Complete(id, (ArgMap)Wire.FromToken(m["args"] ?? JValue.CreateNull()), null); break;
                case "error": Complete(id, null, (string)m["message"]); break;
            }
        }

        /// <summary>The link to the serving process, connected now if it is not; null when nobody listens.</summary>
        private Connection Link()
        {
            lock (sync)
            {
                if (link != null) return link;
            }
            TcpClient client = new TcpClient();
            try { client.Connect(ServiceHost, Port); }
            catch (Exception)
            {
                client.Close();
                return null;
            }
            lock (sync)
            {
                if (link != null)
                {
                    client.Close();
                    return link;
                }
                link = new Connection(client, FromBus, LinkClosed);
                foreach (string topic in subscribers.Keys) link.Send(new JObject { ["op"] = "sub", ["topic"] = topic });
                return link;
            }
        }

        private void LinkClosed(Connection closed)
        {
            List<KeyValuePair<long, Pending>> lost;
            lock (sync)
            {
                if (link == closed) link = null;
                lost = pending.Where(p => p.Value.Link == closed).ToList();
            }
            lost.ForEach(p => Complete(p.Key, null, NoService(p.Value.Service) + ": the link closed"));
        }

        /// <summary>One TCP connection of the bus: JSON lines both ways, read on its own thread.</summary>
        private class Connection
        {
            private readonly TcpClient client;
            private readonly StreamWriter writer;
            private readonly Action<Connection, JObject> onMessage;
            private readonly Action<Connection> onClosed;
            private int closed;

            public readonly HashSet<string> Topics = new HashSet<string>();

            public Connection(TcpClient client, Action<Connection, JObject> onMessage, Action<Connection> onClosed)
            {
                this.client = client;
                this.onMessage = onMessage;
                this.onClosed = onClosed;
                client.NoDelay = true;
                writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                new Thread(Read) { IsBackground = true, Name = "KfComm connection" }.Start();
            }

            public bool Send(JObject m)
            {
                try
                {
                    lock (writer) writer.Write(m.ToString(Formatting.None) + "\n");
                    return true;
                }
                catch (Exception)
                {
                    Close();
                    return false;
                }
            }

            public void Close()
            {
                if (Interlocked.Exchange(ref closed, 1) != 0) return;
                client.Close();
                onClosed(this);
            }

            private void Read()
            {
                try
                {
                    var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0) onMessage(this, Wire.Parse(line));
                    }
                }
                catch (Exception) { }
                finally { Close(); }
            }
        }
    }

    /// <summary>Directory of the services on the bus.</summary>
    public static class CommDir
    {
        /// <summary>Waits up to timeout ms until the named service answers; true when it does.</summary>
        public static bool WaitForServiceReady(string serviceName, int timeout)
        {
            return ((CommMgr)CommMgr.instance).IsServiceReady(serviceName, timeout);
        }
    }
}
