/*
 * Treats an XML document, read from a file or a string, as a store of typed values addressed by
 * slash-separated element paths. GetEntry resolves a path to an element and returns an entry that
 * parses the element text on read and writes its text form on set. Setting a different value marks
 * the instance as changed and, with autosave, writes it to disk through Save; otherwise the caller
 * must call Save. If the path cannot be resolved, a placeholder entry returns a default value and
 * refuses real writes.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Common.Resources {
    public sealed class ConfigFile {
        /// <returns>the file backing this instance if it is known</returns>
        public FileInfo File { get; }

        private readonly XDocument content;
        private readonly bool writable;
        private readonly bool autosave;

        private bool changed;

        private ConfigFile(FileInfo file, string content, bool writable, bool autosave) {
            File = file;
            // Blank or whitespace-only content gives a document with no root, which
            // FindOrCreateNode fills in when writable. Non-blank text that is not XML makes Parse
            // throw.
            this.content = content.Trim().Length == 0 ? new XDocument() : XDocument.Parse(content);
            this.writable = writable;
            this.autosave = autosave;
        }

        /// <param name="file">file to load raw file content from</param>
        /// <param name="writable">if true, entries in the loaded file may be edited using <see cref="IConfigEntry{T}.Value"/>. Defaults to true</param>
        /// <param name="autosave">if true, any change done using <see cref="IConfigEntry{T}.Value"/> will be written back to disk immediately. Defaults to true</param>
        /// <returns>a new instance containing the file contents loaded from disk</returns>
        public static ConfigFile Load(FileInfo file, bool writable = true, bool autosave = true) =>
            new ConfigFile(file, file.Exists ? System.IO.File.ReadAllText(file.FullName) : "", writable, autosave);

        /// <param name="str">string to load raw file content from</param>
        /// <param name="writable">if true, entries in the loaded file may be edited using <see cref="IConfigEntry{T}.Value"/>. Defaults to false</param>
        /// <returns>a new instance containing the string contents</returns>
        public static ConfigFile Parse(string str, bool writable = false) => new ConfigFile(null, str, writable, false);

        public override string ToString() => content.ToString();

        public void Save() {
            // Nothing is written if no value changed since the last save, or if the instance came
            // from Parse and so has no file.
            if (!changed || File == null) {
                return;
            }

            // The file is always written as UTF-8, whatever encoding it was read with.
            System.IO.File.WriteAllText(File.FullName, ToString(), Encoding.UTF8);
            changed = false;
        }

        public IConfigEntry<T> GetEntry<T>(string key) {
            var node = FindOrCreateNode(key);
            if (node == null) {
                return new EmptyEntry<T>(this, key);
            }

            // Each case casts through object because ConfigEntry<bool> and the like can't be
            // converted to IConfigEntry<T> directly. A type outside these cases falls through to
            // the byte[] and Guid checks.
            switch (Type.GetTypeCode(typeof(T))) {
                case TypeCode.Boolean:
                    return (IConfigEntry<T>) (object) new ConfigEntry<bool>(this, key, node, bool.Parse);

                case TypeCode.Int32:
                    return (IConfigEntry<T>) (object) new ConfigEntry<int>(this, key, node, int.Parse);

                case TypeCode.UInt32:
                    return (IConfigEntry<T>) (object) new ConfigEntry<uint>(this, key, node, uint.Parse);

                case TypeCode.Int64:
                    return (IConfigEntry<T>) (object) new ConfigEntry<long>(this, key, node, long.Parse);

                case TypeCode.UInt64:
                    return (IConfigEntry<T>) (object) new ConfigEntry<ulong>(this, key, node, ulong.Parse);

                case TypeCode.String:
                    return (IConfigEntry<T>) (object) new ConfigEntry<string>(this, key, node, str => str);
            }

            // Byte arrays are stored as Base64 text, since element text can't hold raw bytes.
            if (typeof(T) == typeof(byte[])) {
                return (IConfigEntry<T>) (object) new ConfigEntry<byte[]>(this, key, node, Convert.FromBase64String, Convert.ToBase64String);
            }

            if (typeof(T) == typeof(Guid)) {
                return (IConfigEntry<T>) (object) new ConfigEntry<Guid>(this, key, node, Guid.Parse);
            }

            throw new InvalidOperationException("unsupported value type " + typeof(T));
        }

        /// <summary>
        /// Example: key "app/window/width" on an empty writable document adds root app, then
        /// window, then width, and returns width. Read-only, it returns null at the first missing
        /// element. Elements created here do not set changed, so they reach disk only with a later
        /// changed value.
        /// </summary>
        private XElement FindOrCreateNode(string key) {
            var path = key.Split('/');

            if (content.Root == null) {
                if (!writable) {
                    return null;
                }

                content.Add(new XElement(path[0]));
            }

            var cur = content.Root;
            // The first segment must match the existing root name; a document has one root, so a
            // mismatch returns null even when writable.
            if (!cur.Name.LocalName.Equals(path[0])) {
                return null;
            }

            for (var i = 1; i < path.Length; i++) {
                // Element returns the first child with that name, so later siblings with the same
                // name are never reached.
                var child = cur.Element(path[i]);
                if (child == null) {
                    if (!writable) {
                        return null;
                    }

                    cur.Add(new XElement(path[i]));
                    child = cur.Element(path[i]);
                }

                cur = child;
            }

            return cur;
        }

        /// <summary>
        /// Keeps the key and the owning file, whose writable, changed and autosave flags the
        /// entries read and set.
        /// </summary>
        private abstract class AbstractConfigEntry<T> : IConfigEntry<T> {
            public string Key { get; }
            protected readonly ConfigFile owner;

            public abstract T Value { get; set; }

            protected AbstractConfigEntry(ConfigFile owner, string key) {
                this.owner = owner;
                Key = key;
            }
        }

        private class ConfigEntry<T> : AbstractConfigEntry<T> {
            private readonly XElement node;
            private readonly Func<string, T> parseValue;
            private readonly Func<T, string> valueToString;

            public ConfigEntry(ConfigFile owner, string key, XElement node, Func<string, T> parseValue) : this(owner,
                key, node, parseValue, o => o.ToString()) { }

            public ConfigEntry(ConfigFile owner, string key, XElement node, Func<string, T> parseValue,
                Func<T, string> valueToString) : base(owner, key) {
                this.node = node;
                this.parseValue = parseValue;
                this.valueToString = valueToString;

                // Parsing once here makes malformed stored text throw from GetEntry rather than on
                // first read. "null" and empty text are left to the getter.
                if (node.Value != "null" && node.Value.Length > 0) {
                    parseValue(node.Value);
                }
            }


            public override T Value {
                // For an int entry, text "null" or empty gives 0 and "42" gives 42. For a string
                // entry, "null" gives null and empty gives "".
                get => node.Value == "null" ? default : node.Value.Length == 0 ? GetDefaultValue<T>() : parseValue(node.Value);

                set {
                    // Null is stored as the text "null", so a string set to "null" reads back as
                    // null.
                    var str = value == null ? "null" : valueToString(value);
                    // The text is compared before the writable check, so a read-only entry accepts
                    // an assignment of its current value without throwing.
                    if (str.Equals(node.Value)) {
                        // not changed -> don't save
                        return;
                    }

                    if (!owner.writable) {
                        throw new InvalidOperationException("cannot write entry " + Key + ": config file is read only");
                    }

                    node.SetValue(str);
                    owner.changed = true;

                    if (owner.autosave) {
                        owner.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Returned when FindOrCreateNode gives null, that is for a missing path in a read-only
        /// file or a root name mismatch.
        /// </summary>
        private class EmptyEntry<T> : AbstractConfigEntry<T> {
            private static readonly T defaultValue = GetDefaultValue<T>();

            public EmptyEntry(ConfigFile owner, string key) : base(owner, key) { }

            public override T Value {
                get => defaultValue;
                set {
                    // Writing back the default value is a no-op, so code that stores what it read
                    // still works on a placeholder.
                    if (Equals(value, defaultValue)) {
                        return;
                    }

                    throw new InvalidOperationException("entry " + Key + " is a placeholder and therefore not writable");
                }
            }
        }

        /// <summary>
        /// Strings default to "" instead of null; every other type gets default(T).
        /// </summary>
        private static T GetDefaultValue<T>() =>
            typeof(T) == typeof(string) ? (T) (object) "" : default(T);
    }
}
