// Stand-in for Android (Xamarin.Android's IMenu, IMenuItem, MenuInflater): options menus read from
// Resources/menu/<name>.xml.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using AndroidStub;

namespace Android.Views
{
    public interface IMenu : Android.Runtime.IJavaObject
    {
        IMenuItem FindItem(int id);
        IMenuItem Add(int groupId, int itemId, int order, string title);
    }

    public interface IMenuItem : Android.Runtime.IJavaObject
    {
        int ItemId { get; }
        int GroupId { get; }
        bool IsVisible { get; }
        bool IsEnabled { get; }
        bool IsChecked { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetChecked(bool isChecked);
    }

    public class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context)
        {
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            // Only id, title, visible, enabled and checked are read, so group attributes and
            // submenus nested in items are not applied.
            XDocument document = ResourceTable.LoadXml("menu", menuRes, "menu");
            Add((MenuImpl)menu, document.Root, 0);
        }

        static void Add(MenuImpl menu, XElement parent, int groupId)
        {
            foreach (XElement element in parent.Elements())
            {
                if (element.Name.LocalName == "group")
                {
                    Add(menu, element, ResourceTable.ParseReference(Attribute(element, "id")));
                    continue;
                }
                if (element.Name.LocalName != "item")
                    continue;
                string title = Attribute(element, "title");
                var item = (MenuItemImpl)menu.Add(groupId, ResourceTable.ParseReference(Attribute(element, "id")), 0, title == null ? "" : Host.ResolveText(title));
                item.SetVisible(Attribute(element, "visible") != "false");
                item.SetEnabled(Attribute(element, "enabled") != "false");
                item.SetChecked(Attribute(element, "checked") == "true");
            }
        }

        static string Attribute(XElement element, string name) => (string)element.Attribute(ResourceTable.AndroidNs + name);
    }

    internal sealed class MenuImpl : Java.Lang.Object, IMenu
    {
        readonly List<MenuItemImpl> _items = new List<MenuItemImpl>();

        internal IReadOnlyList<MenuItemImpl> Items => _items;

        public IMenuItem FindItem(int id) => _items.FirstOrDefault(i => i.ItemId == id);

        /// <summary>
        /// order is ignored, so items stay in the order they were added, where Android's menu sorts
        /// them by it.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItemImpl(groupId, itemId, title);
            _items.Add(item);
            return item;
        }
    }

    internal sealed class MenuItemImpl : Java.Lang.Object, IMenuItem
    {
        internal MenuItemImpl(int groupId, int itemId, string title)
        {
            GroupId = groupId;
            ItemId = itemId;
            Title = title;
        }

        internal string Title;

        public int ItemId { get; }
        public int GroupId { get; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public bool IsChecked { get; private set; }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public IMenuItem SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            return this;
        }

        public IMenuItem SetChecked(bool isChecked)
        {
            IsChecked = isChecked;
            return this;
        }
    }
}
