// Stand-in for the framework's System.Management on Mono (whose ManagementClass throws
// NotImplementedException): only what the program calls. new ManagementClass("Win32_PnPEntity")
// .GetInstances() lists the devices named in a plain list file, read anew on every call.
//
// List file: its path is in the environment variable PNP_DEVICE_LIST (no variable or no file:
// no devices). One device a line, its Name and its DeviceID separated by a tab, e.g.
//     USB Serial Device (COM5)<TAB>USB\VID_054C&PID_9001\0001
// Blank lines and lines starting with '#' are skipped. Device stand-ins add their lines when
// they start and take them out again when they stop.
//
// Loaded in place of the framework copy from the program's folder or from MONO_PATH; the program
// itself still references the framework assembly.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(IDictionary<string, object> values)
        {
            foreach (var pair in values) properties[pair.Key] = pair.Value;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found: " + propertyName);
            return value;
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> values) : base(values) { }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>Name of the environment variable that holds the list file's path.</summary>
        public const string ListVariable = "PNP_DEVICE_LIST";

        readonly string path;

        public ManagementClass(string path) : base(new Dictionary<string, object> { { "__CLASS", path } })
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var found = new List<ManagementBaseObject>();
            string list = Environment.GetEnvironmentVariable(ListVariable);
            if (path == "Win32_PnPEntity" && !string.IsNullOrEmpty(list) && File.Exists(list))
            {
                foreach (string line in ReadLines(list))
                {
                    string[] fields = line.Split('\t');
                    if (line.Trim().Length == 0 || line.StartsWith("#") || fields.Length < 2) continue;
                    found.Add(new ManagementObject(new Dictionary<string, object> { { "Name", fields[0] }, { "DeviceID", fields[1] } }));
                }
            }
            return new ManagementObjectCollection(found);
        }

        static string[] ReadLines(string file)
        {
            // a stand-in may be rewriting the file just now
            for (int tries = 0; ; tries++)
            {
                try { return File.ReadAllLines(file); }
                catch (IOException) { if (tries > 20) throw; Threading.Thread.Sleep(10); }
            }
        }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }

        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> items;
            int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) { this.items = items; }

            public ManagementBaseObject Current { get { return items[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < items.Count; }
            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }
}
