// Stands in for the IvyBus library, which no package registry serves: a small working bus of UDP datagrams, with only the members that sra calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IvyBus
{
    /// <summary>
    /// Sends text over UDP to the address:port given to Start, prefixing a random agent id and
    /// newline so receivers skip their own datagrams; a background thread matches each incoming
    /// message against every bound regex and hands the capture groups to its callback, posted to
    /// the constructor's synchronization context if one existed.
    /// </summary>
    public class IvyMessageEventArgs : EventArgs
    {
        private string[] arguments;

        public IvyMessageEventArgs(string[] arguments)
        {
            this.arguments = arguments;
        }

        public string[] GetArguments()
        {
            return arguments;
        }
    }

    public class Ivy
    {
        private string readyMessage;
        private string agentId = Guid.NewGuid().ToString("N");
        private SynchronizationContext context;
        private List<KeyValuePair<Regex, EventHandler<IvyMessageEventArgs>>> bindings = new List<KeyValuePair<Regex, EventHandler<IvyMessageEventArgs>>>();
        private UdpClient client;
        private IPEndPoint domainEndPoint;

        /// <summary>
        /// appName is ignored in this stub, unlike the real Ivy, which uses it as the agent's name
        /// on the bus.
        /// </summary>
        public Ivy(string appName, string readyMessage)
        {
            this.readyMessage = readyMessage;
            context = SynchronizationContext.Current;
        }

        public void Start(string domain)
        {
            int colon = domain.LastIndexOf(':');
            domainEndPoint = new IPEndPoint(IPAddress.Parse(domain.Substring(0, colon)), int.Parse(domain.Substring(colon + 1)));

            client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.EnableBroadcast = true;
            client.Client.Bind(new IPEndPoint(IPAddress.Any, domainEndPoint.Port));

            UdpClient receiving = client;
            Thread receiver = new Thread(delegate() { Receive(receiving); });
            receiver.IsBackground = true;
            receiver.Start();

            SendMsg(readyMessage);
        }

        public void BindMsg(string regexp, EventHandler<IvyMessageEventArgs> callback)
        {
            lock (bindings)
            {
                bindings.Add(new KeyValuePair<Regex, EventHandler<IvyMessageEventArgs>>(new Regex(regexp), callback));
            }
        }

        public void SendMsg(string message)
        {
            if (client == null) return;
            byte[] data = Encoding.UTF8.GetBytes(agentId + "\n" + message);
            client.Send(data, data.Length, domainEndPoint);
        }

        public void Stop()
        {
            if (client == null) return;
            client.Close();
            client = null;
        }

        private void Receive(UdpClient receiving)
        {
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                string text;
                try
                {
                    text = Encoding.UTF8.GetString(receiving.Receive(ref sender));
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                int newline = text.IndexOf('\n');
                if (newline < 0 || text.Substring(0, newline) == agentId) continue;
                Dispatch(text.Substring(newline + 1));
            }
        }

        private void Dispatch(string message)
        {
            KeyValuePair<Regex, EventHandler<IvyMessageEventArgs>>[] current;
            lock (bindings)
            {
                current = bindings.ToArray();
            }

            foreach (KeyValuePair<Regex, EventHandler<IvyMessageEventArgs>> binding in current)
            {
                Match match = binding.Key.Match(message);
                if (!match.Success) continue;

                string[] arguments = new string[match.Groups.Count - 1];
                for (int i = 1; i < match.Groups.Count; i++)
                {
                    arguments[i - 1] = match.Groups[i].Value;
                }
                IvyMessageEventArgs e = new IvyMessageEventArgs(arguments);
                EventHandler<IvyMessageEventArgs> callback = binding.Value;

                if (context != null) context.Post(delegate { callback(this, e); }, null);
                else callback(this, e);
            }
        }
    }
}
