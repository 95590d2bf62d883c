/*
 * Gives each subclass T static, typed lookup of the resources bundled with T. Get reads a string
 * or an object by name. NonNull shows a message box for a missing entry and then returns null.
 */
using System.ComponentModel;
using System.Resources;
using System.Windows.Forms;

namespace Common.Resources {
    public abstract class AbstractResources<T> where T : class {
        /// <summary>
        /// This field is static in a generic class, so each T gets its own manager, keyed to that
        /// type's resources.
        /// </summary>
        protected static readonly ResourceManager resources = new ComponentResourceManager(typeof(T));

        protected static TRes NonNull<TRes>(string name, TRes r) where TRes : class {
            if (r != null) {
                return r;
            }

            MessageBox.Show(Form.ActiveForm, "loading " + typeof(T).Name + "." + name + " failed", "DEBUG");
            return null;
        }

        public static TRes Get<TRes>(string name) where TRes : class {
            // Strings go through GetString. Any other TRes is cast from GetObject, so a stored
            // object of another type throws InvalidCastException.
            if (typeof(TRes) == typeof(string)) {
                return (TRes) (object) NonNull(name, resources.GetString(name));
            }

            return NonNull(name, (TRes) resources.GetObject(name));
        }
    }
}
