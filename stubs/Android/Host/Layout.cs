// Stand-in for Android's LayoutInflater and view traversal: builds real view objects from
// Resources/layout/<name>.xml and runs the layout pass in which lists ask their adapters for rows and pagers
// create their fragment pages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidStub
{
    internal static class LayoutInflation
    {
        static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        static readonly HashSet<string> _reported = new HashSet<string>();

        internal static View Inflate(Context context, int resource, ViewGroup root, bool attachToRoot)
        {
            XElement element = ResourceTable.LoadXml("layout", resource, "layout").Root;
            if (element.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                    throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                InflateChildren(context, element, root);
                return root;
            }
            View view = Create(context, element);
            if (view is ViewGroup group)
                InflateChildren(context, element, group);
            if (root == null)
                return view;
            if (attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            view.LayoutParameters = root.MakeLayoutParams();
            return view;
        }

        static void InflateChildren(Context context, XElement parentElement, ViewGroup parent)
        {
            foreach (XElement element in parentElement.Elements())
            {
                switch (element.Name.LocalName)
                {
                    // Android's <requestFocus> makes its parent view request focus; this stub
                    // skips the element and nothing gets focus from it.
                    case "requestFocus":
                        continue;
                    case "include":
                        int layout = ResourceTable.ParseReference((string)element.Attribute("layout"));
                        XElement includedRoot = ResourceTable.LoadXml("layout", layout, "layout").Root;
                        if (includedRoot.Name.LocalName == "merge")
                        {
                            InflateChildren(context, includedRoot, parent);
                            continue;
                        }
                        View included = Inflate(context, layout, null, false);
                        // On Android an <include> tag overrides only the included root's id,
                        // visibility and layout_ parameters; this stub applies every attribute
                        // that Apply handles, such as text or enabled, from the include tag.
                        Apply(included, new XmlAttributeSet(element));
                        parent.AddView(included);
                        continue;
                }
                View view = Create(context, element);
                if (view is ViewGroup group)
                    InflateChildren(context, element, group);
                parent.AddView(view);
            }
        }

        static View Create(Context context, XElement element)
        {
            string name = element.Name.LocalName == "view" ? (string)element.Attribute("class") : element.Name.LocalName;
            Type type = Resolve(name);
            if (type == null)
            {
                lock (_reported)
                {
                    if (_reported.Add(name))
                        Console.Error.WriteLine("[android] unknown view element <" + name + ">: inflated as a plain " + (element.HasElements ? "ViewGroup" : "View"));
                }
                // Android's LayoutInflater throws an InflateException for a view class it cannot
                // find; this stub instead logs each unknown name once and inflates a plain
                // ViewGroup when the element has children, else a plain View.
                type = element.HasElements ? typeof(ViewGroup) : typeof(View);
            }
            var attrs = new XmlAttributeSet(element);
            ConstructorInfo withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            // Android needs a (Context, AttributeSet) constructor and throws an InflateException
            // without one; this stub falls back to a (Context) constructor.
            View view = withAttrs != null
                ? (View)withAttrs.Invoke(new object[] { context, attrs })
                : (View)Activator.CreateInstance(type, context);
            Apply(view, attrs);
            return view;
        }

        /// <summary>The view type of an element name: a simple name from the Android widget namespaces, a dotted
        /// name as a loaded type's full name (ignoring case).</summary>
        internal static Type Resolve(string name)
        {
            lock (_types)
            {
                if (_types.TryGetValue(name, out Type cached))
                    return cached;
                Type found;
                if (name.Contains("."))
                {
                    found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types)
                        .FirstOrDefault(t => typeof(View).IsAssignableFrom(t) && string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    var candidates = Types(typeof(View).Assembly).Where(t => typeof(View).IsAssignableFrom(t) && t.Namespace != null
                        && (t.Namespace == "Android.Widget" || t.Namespace == "Android.Views" || t.Namespace == "Android.Webkit" || t.Namespace.StartsWith("Android.Support.", StringComparison.Ordinal)));
                    // Android matches simple names case-sensitively in its widget, view and webkit
                    // packages and needs full names for support-library views; this stub also
                    // accepts support-library simple names and falls back to a case-insensitive
                    // match.
                    found = candidates.FirstOrDefault(t => t.Name == name) ?? candidates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                }
                _types[name] = found;
                return found;
            }
        }

        static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(t => t != null);
            }
        }

        /// <summary>Applies the attributes a layout sets on a view: id, visibility, enabled, text, hint, checked, image.</summary>
        static void Apply(View view, XmlAttributeSet attrs)
        {
            // Android applies every attribute the view class reads, such as sizes, padding and
            // margins; this stub sets only the ones below, so other layout attributes have no
            // effect on the view.
            string id = attrs.Android("id");
            if (id != null)
                view.Id = ResourceTable.ParseReference(id);
            switch (attrs.Android("visibility"))
            {
                case "invisible": view.Visibility = ViewStates.Invisible; break;
                case "gone": view.Visibility = ViewStates.Gone; break;
            }
            if (attrs.Android("enabled") == "false")
                view.Enabled = false;
            string text = attrs.Android("text");
            string hint = attrs.Android("hint");
            if (view is TextView textView)
            {
                if (text != null)
                    textView.Text = Host.ResolveText(text);
                if (hint != null)
                    textView.Hint = Host.ResolveText(hint);
            }
            if (view is Android.Support.Design.Widget.TextInputLayout inputLayout && hint != null)
                inputLayout.Hint = Host.ResolveText(hint);
            if (view is CompoundButton compound && attrs.Android("checked") == "true")
                compound.Checked = true;
            string source = attrs.Android("src") ?? attrs.Get("srcCompat");
            if (view is ImageView image && source != null)
                image.SetImageResource(ResourceTable.ParseReference(source));
            if (view is LinearLayout linear && attrs.Android("orientation") == "vertical")
                linear.Orientation = Android.Widget.Orientation.Vertical;
            if (view is Android.Support.V7.Widget.Toolbar toolbar && attrs.Get("title") != null)
                toolbar.Title = Host.ResolveText(attrs.Get("title"));
        }

        sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
        {
            readonly XElement _element;

            internal XmlAttributeSet(XElement element)
            {
                _element = element;
            }

            public string GetAttributeValue(string namespaceUri, string name)
                => (string)_element.Attribute(string.IsNullOrEmpty(namespaceUri) ? XName.Get(name) : XName.Get(name, namespaceUri));

            internal string Android(string name) => GetAttributeValue(ResourceTable.AndroidNs.NamespaceName, name);

            /// <summary>An attribute by local name in any namespace (app:srcCompat, app:title).</summary>
            internal string Get(string name) => (string)_element.Attributes().FirstOrDefault(a => a.Name.LocalName == name);
        }
    }

    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message)
        {
        }
    }

    /// <summary>The traversal Android runs after changes: lists rebuild their rows, pagers their pages, spinners
    /// report a changed selection. Runs as a main-thread message over the top activity and its dialogs.</summary>
    public static class LayoutPass
    {
        static int _pending;

        internal static void Request()
        {
            if (Interlocked.Exchange(ref _pending, 1) == 0)
                MainThread.Post(Run);
        }

        static void Run()
        {
            Interlocked.Exchange(ref _pending, 0);
            Android.App.Activity top = ActivityManager.Top;
            if (top == null)
                return;
            var roots = new List<View> { top.ContentRoot };
            roots.AddRange(Host.OpenDialogs(top).Select(d => (View)d.Content));
            for (int round = 0; round < 10; round++)
            {
                bool changed = false;
                foreach (View root in roots)
                    changed |= Visit(root);
                if (!changed)
                    break;
            }
        }

        static bool Visit(View view)
        {
            bool changed = false;
            switch (view)
            {
                case AdapterView list when list.Dirty:
                    list.Dirty = false;
                    list.LayoutRows();
                    changed = true;
                    break;
                case Android.Support.V7.Widget.RecyclerView recycler when recycler.Dirty:
                    recycler.Dirty = false;
                    recycler.LayoutItems();
                    changed = true;
                    break;
                case Android.Support.V4.View.ViewPager pager when pager.NeedsLayout:
                    pager.Populate();
                    changed = true;
                    break;
            }
            if (view is ViewGroup group)
                foreach (View child in group.Children.ToList())
                    changed |= Visit(child);
            return changed;
        }
    }

    /// <summary>Touches and taps as the host makes them.</summary>
    public static class Input
    {
        static View _target;

        internal static bool DeliverTouch(MotionEvent motionEvent) => _target != null && _target.DispatchTouch(motionEvent);

        /// <summary>A finger tap on the view: touch down and up through the activity (or the dialog), then the
        /// view's own reaction (focus, toggle, click) unless a touch handler consumed it.</summary>
        internal static void Tap(View view, Android.App.Activity activity)
        {
            if (!view.IsShown)
                throw new HostException(view + " is not shown");
            if (!view.Enabled)
                throw new HostException(view + " is disabled");
            bool consumed = false;
            _target = view;
            try
            {
                float x = view.Width / 2f;
                foreach (MotionEventActions action in new[] { MotionEventActions.Down, MotionEventActions.Up })
                {
                    var motionEvent = new MotionEvent(action, x, 0);
                    consumed = activity != null ? activity.DispatchTouchEvent(motionEvent) : view.DispatchTouch(motionEvent);
                }
            }
            finally
            {
                _target = null;
            }
            if (consumed)
                return;
            if (view is EditText)
                view.RequestFocus();
            view.PerformClick();
        }
    }

    internal static class SystemServices
    {
        static readonly Android.Views.InputMethods.InputMethodManager _inputMethods = new Android.Views.InputMethods.InputMethodManager();
        static readonly Android.OS.PowerManager _power = new Android.OS.PowerManager();
        static readonly Android.App.NotificationManager _notifications = new Android.App.NotificationManager();
        static readonly Android.Net.ConnectivityManager _connectivity = new Android.Net.ConnectivityManager();

        internal static Java.Lang.Object Get(Context context, string name)
        {
            switch (name)
            {
                case Context.InputMethodService: return _inputMethods;
                case Context.PowerService: return _power;
                case Context.NotificationService: return _notifications;
                case Context.ConnectivityService: return _connectivity;
                case Context.WindowService: return WindowManagerImpl.Instance;
                case Context.LayoutInflaterService: return LayoutInflater.From(context);
                // Android returns services for many more names, such as the alarm and clipboard
                // services; this stub gives null for any name but these six.
                default: return null;
            }
        }
    }

    /// <summary>What the app showed in passing: toasts and snackbars, oldest first.</summary>
    public static class Recorded
    {
        public static readonly List<string> Toasts = new List<string>();
        public static readonly List<Android.Support.Design.Widget.Snackbar> Snackbars = new List<Android.Support.Design.Widget.Snackbar>();

        internal static void Add<T>(List<T> list, T item)
        {
            lock (list)
                list.Add(item);
        }
    }
}
