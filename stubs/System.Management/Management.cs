// Stand-in for the WMI part of System.Management, which Mono does not implement: only what
// BoardInfo.GetCurrent calls, in the framework's signatures. Win32_BaseBoard is read from the
// Linux DMI table (/sys/class/dmi/id, or the folder that DMI_ID_DIR names); Product is board_name.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management {
    public class ObjectQuery {
        public string ClassName { get; }

        protected ObjectQuery(string className) {
            ClassName = className;
        }
    }

    public class SelectQuery : ObjectQuery {
        public SelectQuery(string className) : base(className) { }
    }

    public class ManagementObjectSearcher {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query) {
            this.query = query;
        }

        public ManagementObjectCollection Get() {
            // The framework's searcher runs any WMI query, but this stub answers only
            // Win32_BaseBoard and throws NotSupportedException for every other class.
            if (query.ClassName != "Win32_BaseBoard") {
                throw new NotSupportedException("WMI class " + query.ClassName + " is not served by this stand-in");
            }

            var dir = Environment.GetEnvironmentVariable("DMI_ID_DIR") ?? "/sys/class/dmi/id";
            var boardName = Path.Combine(dir, "board_name");
            var objects = new List<ManagementBaseObject>();
            if (File.Exists(boardName)) {
                objects.Add(new ManagementBaseObject(new Dictionary<string, object> {
                    ["Product"] = File.ReadAllText(boardName).Trim()
                }));
            }

            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementBaseObject {
        private readonly IDictionary<string, object> properties;

        internal ManagementBaseObject(IDictionary<string, object> properties) {
            this.properties = properties;
        }

        /// <summary>
        /// In this stub an unknown property name throws KeyNotFoundException from the dictionary,
        /// while the framework's indexer throws ManagementException.
        /// </summary>
        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectCollection {
        private readonly IList<ManagementBaseObject> objects;

        internal ManagementObjectCollection(IList<ManagementBaseObject> objects) {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(objects.GetEnumerator());

        public class ManagementObjectEnumerator : IEnumerator, IDisposable {
            private readonly IEnumerator<ManagementBaseObject> inner;

            internal ManagementObjectEnumerator(IEnumerator<ManagementBaseObject> inner) {
                this.inner = inner;
            }

            public ManagementBaseObject Current => inner.Current;

            object IEnumerator.Current => Current;

            public bool MoveNext() => inner.MoveNext();

            public void Reset() => inner.Reset();

            public void Dispose() => inner.Dispose();
        }
    }
}
