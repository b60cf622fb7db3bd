// Stand-in for the GLib part of the glib-sharp/gstreamer-sharp bindings (not served for net48
// here). Only the members TalroLix calls. Plain behaviour: objects keep the properties written to
// them, there is no native object behind any Handle, and the main loop only waits for Quit.

using System;
using System.Collections.Generic;
using System.Threading;

namespace GLib
{
    /// <summary>
    /// Base of the Gst objects. Properties written through the indexer are kept in a dictionary;
    /// reading a property that was never written gives null.
    /// </summary>
    public class Object : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>Always IntPtr.Zero: there is no native object.</summary>
        public IntPtr Handle
        {
            get { return IntPtr.Zero; }
        }

        public object this[string property]
        {
            get
            {
                lock (properties)
                {
                    object value;
                    return properties.TryGetValue(property, out value) ? value : null;
                }
            }
            set
            {
                lock (properties)
                {
                    properties[property] = value;
                }
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Base of Gst.MiniObject and Gst.Structure. Handle is the pointer given to GetOpaque, or
    /// IntPtr.Zero.
    /// </summary>
    public class Opaque : IDisposable
    {
        public IntPtr Handle { get; private set; }

        /// <summary>
        /// Wraps a pointer in a new instance of type, made through its parameterless constructor.
        /// Gives null for IntPtr.Zero. owned is ignored.
        /// </summary>
        public static Opaque GetOpaque(IntPtr o, Type type, bool owned)
        {
            if (o == IntPtr.Zero) return null;

            Opaque opaque = (Opaque)Activator.CreateInstance(type, true);
            opaque.Handle = o;
            return opaque;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A read-only list of objects, as returned by Bin.Children and Element.Pads.</summary>
    public class List
    {
        private readonly List<object> items;

        internal List(IEnumerable<object> items)
        {
            this.items = new List<object>(items);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public object this[int index]
        {
            get { return items[index]; }
        }
    }

    /// <summary>Wraps an object.</summary>
    public struct Value
    {
        public Value(object val)
        {
            Val = val;
        }

        public object Val { get; }
    }

    public class SignalArgs
    {
    }

    public class GException : Exception
    {
        internal GException(string message) : base(message)
        {
        }
    }

    /// <summary>Run blocks until Quit is called (from any thread). Nothing is dispatched.</summary>
    public class MainLoop
    {
        private readonly ManualResetEvent quit = new ManualResetEvent(false);

        public void Run()
        {
            quit.WaitOne();
        }

        public void Quit()
        {
            quit.Set();
        }
    }
}
