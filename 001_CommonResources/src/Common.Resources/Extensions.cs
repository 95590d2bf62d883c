using System;
using System.IO;
using System.Xml;

namespace Common.Resources {
    public static class Extensions {
        /// <summary>
        /// Throws without a parameter name.
        /// </summary>
        public static T CheckNonNull<T>(T obj) where T : class => obj != null ? obj : throw new ArgumentNullException();

        /// <summary>
        /// FileSystemInfo subtypes other than files and directories are ignored.
        /// </summary>
        public static void DeleteRecursive(this FileSystemInfo f) {
            switch (f) {
                case DirectoryInfo dir:
                    dir.DeleteRecursive();
                    break;
                case FileInfo file:
                    file.DeleteRecursive();
                    break;
            }
        }

        /// <summary>
        /// A directory that does not exist is a no-op.
        /// </summary>
        public static void DeleteRecursive(this DirectoryInfo d) {
            if (!d.Exists) {
                return;
            }

            // Children go first because Delete() without the recursive flag fails on a non-empty
            // directory.
            foreach (var sub in d.GetFileSystemInfos()) {
                sub.DeleteRecursive();
            }

            d.Delete();
        }

        public static void DeleteRecursive(this FileInfo f) {
            if (f.Exists) {
                f.Delete();
            }
        }

        /// <summary>
        /// Selects the single child node at the given path if one exists, otherwise creates a child at that path
        /// </summary>
        /// <param name="node">node for which to get or create a child node</param>
        /// <param name="path">a path to the child node starting with one of the "/" separated names of child node</param>
        /// <returns>the child node at the given path</returns>
        public static XmlNode SelectOrAddElement(this XmlNode node, string path) {
            // Each segment is used both as an XPath step and as an element name, so prefixes or
            // predicates would not match what CreateElement makes.
            if (path.Contains(":") || path.Contains("[")) {
                throw new ArgumentException("path must not contain \":\" or \"[\"");
            }

            // Leading slashes are dropped, so "/a/b" stays relative to node instead of the
            // document root.
            while (path.StartsWith("/")) {
                path = path.Substring(1);
            }

            // OwnerDocument is null when node is itself the document.
            var doc = CheckNonNull(node as XmlDocument ?? node.OwnerDocument);

            var names = path.Split('/');
            for (var i = 0; i < names.Length; i++) {
                var child = node.SelectSingleNode(names[i]);
                if (child != null) {
                    node = child;
                }
                else {
                    var newChild = doc.CreateElement(names[i]);
                    node.AppendChild(newChild);
                    node = newChild;
                }
            }

            return node;
        }

        /// <summary>
        /// from is inclusive and to is exclusive. Example: (2, 5) gives 3 elements. Bounds past the
        /// array throw IndexOutOfRangeException.
        /// </summary>
        public static T[] CopyRange<T>(this T[] arr, int from, int to) {
            var result = new T[to - from];

            for (var i = 0; i < result.Length; i++) {
                result[i] = arr[from + i];
            }

            return result;
        }
    }
}
