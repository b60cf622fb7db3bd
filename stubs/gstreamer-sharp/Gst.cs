// Stand-in for the Gst namespace of the gstreamer-sharp binding (not served for net48 here).
// Only the members TalroLix calls. Plain behaviour, no media is decoded: elements keep the state
// and properties set on them, bins keep their children, a bus raises no message, no position is
// ever reported and no element factory is listed.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Gst
{
    public enum State
    {
        VoidPending,
        Null,
        Ready,
        Paused,
        Playing
    }

    public enum StateChangeReturn
    {
        Success
    }

    public enum Format
    {
        Time
    }

    public enum Rank
    {
        None
    }

    public enum MessageType
    {
        Error,
        Eos,
        Buffering
    }

    public static class Application
    {
        public static bool IsInitialized { get; private set; }

        public static void Init()
        {
            IsInitialized = true;
        }
    }

    public static class Parse
    {
        /// <summary>
        /// Makes one element from a description such as "udpsrc port=0 reuse=true". The first
        /// word becomes the element's Name; each name=value word is kept as a property, as a
        /// bool or int when it reads as one, otherwise as text without quotes. An empty
        /// description throws GLib.GException.
        /// </summary>
        public static Element Launch(string pipeline_description)
        {
            string[] words = (pipeline_description ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) throw new GLib.GException("empty pipeline description");

            Element element = new Element(words[0]);
            for (int i = 1; i < words.Length; i++)
            {
                int eq = words[i].IndexOf('=');
                if (eq <= 0) continue;
                element[words[i].Substring(0, eq)] = ParseValue(words[i].Substring(eq + 1));
            }
            return element;
        }

        /// <summary>
        /// "true"/"false" give a bool, whole numbers an int, anything else the text. Quotes and a
        /// leading type such as "(int)" are dropped.
        /// </summary>
        internal static object ParseValue(string text)
        {
            text = text.Trim().Trim('"');
            if (text.StartsWith("(") && text.IndexOf(')') > 0)
                text = text.Substring(text.IndexOf(')') + 1);

            bool b;
            if (bool.TryParse(text, out b)) return b;
            int n;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return text;
        }
    }

    public class Object : GLib.Object
    {
        protected internal Object(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void Ref()
        {
        }

        public void Unref()
        {
        }

        public void Unparent()
        {
        }
    }

    public class Element : Object
    {
        private State state = State.Null;
        private readonly Dictionary<string, Pad> pads = new Dictionary<string, Pad>();

        protected internal Element(string name) : base(name)
        {
            Bus = new Bus();
        }

        /// <summary>The element's own bus; it raises no message.</summary>
        public Bus Bus { get; }

        /// <summary>The pads handed out by GetStaticPad so far.</summary>
        public GLib.List Pads
        {
            get
            {
                lock (pads)
                {
                    return new GLib.List(pads.Values);
                }
            }
        }

        public StateChangeReturn SetState(State state)
        {
            this.state = state;
            return StateChangeReturn.Success;
        }

        /// <summary>Gives the last state set; nothing is ever pending.</summary>
        public StateChangeReturn GetState(out State state, out State pending, ulong timeout)
        {
            state = this.state;
            pending = State.VoidPending;
            return StateChangeReturn.Success;
        }

        /// <summary>Any pad name is answered with a pad of that name, the same one each time.</summary>
        public Pad GetStaticPad(string name)
        {
            lock (pads)
            {
                Pad pad;
                if (!pads.TryGetValue(name, out pad))
                {
                    pad = new Pad(name);
                    pads.Add(name, pad);
                }
                return pad;
            }
        }

        /// <summary>No media flows, so there is never a position: false, with cur 0.</summary>
        public bool QueryPosition(Format format, out long cur)
        {
            cur = 0;
            return false;
        }

        /// <summary>Nothing is linked; gives true when dest is not null.</summary>
        public bool Link(Element dest)
        {
            return dest != null;
        }

        /// <summary>Nothing is linked; gives true when no element is null.</summary>
        public static bool Link(params Element[] elements)
        {
            foreach (Element element in elements)
            {
                if (element == null) return false;
            }
            return true;
        }

        public void Unlink(Element dest)
        {
        }

        /// <summary>No parent is kept, so there is no state to take: false.</summary>
        public bool SyncStateWithParent()
        {
            return false;
        }

        public void AbortState()
        {
        }
    }

    public class Bin : Element
    {
        private readonly List<Element> children = new List<Element>();

        protected internal Bin(string name) : base(name)
        {
        }

        /// <summary>A copy of the children at the time of the call.</summary>
        public GLib.List Children
        {
            get
            {
                lock (children)
                {
                    return new GLib.List(children);
                }
            }
        }

        /// <summary>Null elements and elements already in the bin are skipped.</summary>
        public void Add(params Element[] elements)
        {
            lock (children)
            {
                foreach (Element element in elements)
                {
                    if (element != null && !children.Contains(element)) children.Add(element);
                }
            }
        }

        public bool Remove(Element element)
        {
            lock (children)
            {
                return children.Remove(element);
            }
        }
    }

    public class Pipeline : Bin
    {
        public Pipeline() : base("pipeline")
        {
        }
    }

    public class Pad : Object
    {
        internal Pad(string name) : base(name)
        {
        }

        /// <summary>Always null: pads are never linked.</summary>
        public Pad Peer
        {
            get { return null; }
        }

        /// <summary>Nothing is linked, so there is nothing to undo: true.</summary>
        public bool Unlink(Pad sinkpad)
        {
            return true;
        }

        /// <summary>Nothing is negotiated, so the caps are empty (ToString gives "").</summary>
        public Caps QueryCaps()
        {
            return Caps.FromString(string.Empty);
        }
    }

    public delegate void MessageHandler(object o, MessageArgs args);

    public class Bus : Object
    {
        internal Bus() : base("bus")
        {
        }

#pragma warning disable CS0067 // never raised: the stand-in posts no message
        public event MessageHandler Message;
#pragma warning restore CS0067

        public void AddSignalWatch()
        {
        }

        public void RemoveSignalWatch()
        {
        }
    }

    public class MessageArgs : GLib.SignalArgs
    {
        internal MessageArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; }
    }

    public class MiniObject : GLib.Opaque
    {
    }

    /// <summary>Never posted by the stand-in; kept so that message handlers compile.</summary>
    public class Message : MiniObject
    {
        internal Message(MessageType type, Object src)
        {
            Type = type;
            Src = src;
        }

        public MessageType Type { get; }

        public Object Src { get; }

        public void ParseError(out GLib.GException error, out string debug)
        {
            error = new GLib.GException(Type.ToString());
            debug = string.Empty;
        }
    }

    /// <summary>
    /// Keeps the string it was made from (ToString gives it back) and the structures parsed from
    /// it: "name,field=value,..." parts, separated by ';'.
    /// </summary>
    public class Caps : MiniObject
    {
        private readonly string text;
        private readonly List<Structure> structures = new List<Structure>();

        // Used by GLib.Opaque.GetOpaque: caps behind a native pointer, whose content is unknown.
        private Caps() : this(string.Empty)
        {
        }

        private Caps(string text)
        {
            this.text = text;
            foreach (string part in text.Split(';'))
            {
                if (part.Trim().Length > 0) structures.Add(Structure.FromCapsPart(part));
            }
        }

        public static Caps FromString(string str)
        {
            return new Caps(str ?? string.Empty);
        }

        public Structure this[int index]
        {
            get { return structures[index]; }
        }

        public override string ToString()
        {
            return text;
        }
    }

    /// <summary>A name and the field values set on it. A field never set gives a Value of null.</summary>
    public class Structure : GLib.Opaque
    {
        private readonly string name;
        private readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public Structure(string name)
        {
            this.name = name;
        }

        /// <summary>"video/x-raw,width=(int)320,format=BGR": values typed as by Parse.Launch.</summary>
        internal static Structure FromCapsPart(string part)
        {
            string[] items = part.Split(',');
            Structure structure = new Structure(items[0].Trim());
            for (int i = 1; i < items.Length; i++)
            {
                int eq = items[i].IndexOf('=');
                if (eq <= 0) continue;
                structure.fields[items[i].Substring(0, eq).Trim()] = Parse.ParseValue(items[i].Substring(eq + 1));
            }
            return structure;
        }

        public GLib.Value GetValue(string fieldname)
        {
            lock (fields)
            {
                object value;
                fields.TryGetValue(fieldname, out value);
                return new GLib.Value(value);
            }
        }

        public void SetValue(string fieldname, GLib.Value value)
        {
            lock (fields)
            {
                fields[fieldname] = value.Val;
            }
        }

        public override string ToString()
        {
            lock (fields)
            {
                string text = name;
                foreach (KeyValuePair<string, object> field in fields) text += "," + field.Key + "=" + field.Value;
                return text;
            }
        }
    }

    public struct StaticPadTemplate
    {
        public Caps Caps { get; }
    }

    public class ElementFactory : Object
    {
        private ElementFactory(string name) : base(name)
        {
        }

        /// <summary>No plugin is loaded, so no factory is listed: an empty array.</summary>
        public static ElementFactory[] ListGetElements(ulong type, Rank minrank)
        {
            return new ElementFactory[0];
        }

        public StaticPadTemplate[] StaticPadTemplates
        {
            get { return new StaticPadTemplate[0]; }
        }
    }

    /// <summary>
    /// Laid out like the native GstMapInfo of the GStreamer C API (memory, flags, data, size,
    /// maxsize, user_data[4], reserved[4]) so that Marshal.SizeOf gives a block that native
    /// gst_buffer_map can fill, as Camera.cs does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MapInfo
    {
#pragma warning disable CS0169, CS0649 // filled only by Marshal.PtrToStructure
        private IntPtr memory;
        private int flags;
        private IntPtr data;
        private UIntPtr size;
        private UIntPtr maxsize;
        private IntPtr user_data0, user_data1, user_data2, user_data3;
        private IntPtr reserved0, reserved1, reserved2, reserved3;
#pragma warning restore CS0169, CS0649

        /// <summary>Reads the struct at raw; IntPtr.Zero gives an empty one.</summary>
        public static MapInfo New(IntPtr raw)
        {
            if (raw == IntPtr.Zero) return new MapInfo();
            return (MapInfo)Marshal.PtrToStructure(raw, typeof(MapInfo));
        }

        public IntPtr DataPtr
        {
            get { return data; }
        }

        /// <summary>A copy of the size bytes at DataPtr.</summary>
        public byte[] Data
        {
            get
            {
                byte[] bytes = new byte[(int)size.ToUInt64()];
                if (bytes.Length > 0) Marshal.Copy(data, bytes, 0, bytes.Length);
                return bytes;
            }
        }
    }
}
