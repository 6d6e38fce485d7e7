// Stand-in for the Bonjour provider of Mono.Zeroconf, which is not packaged and talks to the
// Bonjour daemon, a host this machine lacks. Register() sends nothing on the network: it answers
// at once through Response that the service is registered.
using System.Collections;
using System.Collections.Generic;

namespace Mono.Zeroconf.Providers.Bonjour
{
    public class RegisterService : IRegisterService
    {
        public string Name { get; set; }
        public string RegType { get; set; }
        public string ReplyDomain { get; set; }
        public ushort UPort { get; set; }
        public ITxtRecord TxtRecord { get; set; }

        public short Port
        {
            get { return (short)UPort; }
            set { UPort = (ushort)value; }
        }

        public event RegisterServiceEventHandler Response;

        public void Register()
        {
            RegisterServiceEventHandler handler = Response;
            if (handler != null)
            {
                handler(this, new RegisterServiceEventArgs(this, true, ServiceErrorCode.None));
            }
        }

        /// <summary>
        /// Disposing does nothing in this stub. In the Bonjour provider, Dispose releases the
        /// service reference held with the daemon, which withdraws the registration.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TxtRecord : ITxtRecord
    {
        private readonly List<TxtRecordItem> items = new List<TxtRecordItem>();

        public void Add(string key, string value)
        {
            Add(new TxtRecordItem(key, value));
        }

        public void Add(string key, byte[] value)
        {
            Add(new TxtRecordItem(key, value));
        }

        public void Add(TxtRecordItem item)
        {
            items.Add(item);
        }

        public void Remove(string key)
        {
            items.RemoveAll(item => item.Key == key);
        }

        public TxtRecordItem GetItemAt(int index)
        {
            return items[index];
        }

        public TxtRecordItem this[string key]
        {
            get { return items.Find(item => item.Key == key); }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public ITxtRecord BaseRecord
        {
            get { return this; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
