// Stand-in for Android's display: the screen as text for the Phone host (top activity, its shown views with their
// id names, texts and states, list rows, tabs, menu, the open dialog, and the toasts, snackbars, notifications and
// outside intents that appeared since the last look).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;

namespace AndroidStub
{
    public static partial class Host
    {
        static int _toastsSeen;
        static int _snackbarsSeen;
        static readonly List<Intent> _otherIntents = new List<Intent>();
        static int _intentsSeen;

        /// <summary>Intents the app started that no activity of its own handles (share, mail, browser, settings).</summary>
        public static IReadOnlyList<Intent> OtherIntents
        {
            get
            {
                lock (_otherIntents)
                {
                    _otherIntents.AddRange(ActivityManager.TakeOtherIntents());
                    return _otherIntents.ToList();
                }
            }
        }

        /// <summary>The screen as text.</summary>
        public static string Screen() => MainThread.Invoke(() =>
        {
            var text = new StringBuilder();
            Activity activity = Current;
            if (activity == null)
            {
                text.AppendLine("== (no activity)");
            }
            else
            {
                string title = (activity as Android.Support.V7.App.AppCompatActivity)?.SupportActionBar?.Title ?? activity.Title;
                text.AppendLine("== " + activity.GetType().Name + (title == null ? "" : " \"" + title + "\""));
                if (activity.OptionsMenu != null)
                {
                    var items = activity.OptionsMenu.Items.Where(i => i.IsVisible).Select(i => ResourceTable.NameOf(i.ItemId) + "(" + i.Title + ")" + (i.IsEnabled ? "" : " disabled"));
                    if (items.Any())
                        text.AppendLine("menu: " + string.Join(", ", items));
                }
                foreach (View child in activity.ContentRoot.ShownChildren.ToList())
                    Dump(child, 0, text);
            }
            Dialog dialog = Dialog;
            if (dialog != null)
            {
                text.AppendLine("-- dialog" + (dialog.TitleText == null ? "" : " \"" + dialog.TitleText + "\"") + (dialog.Message == null ? "" : ": " + dialog.Message));
                for (int i = 0; i < dialog.ItemCount; i++)
                    text.AppendLine("  item " + i + ": " + dialog.ItemText(i));
                Dump(dialog.Content, 1, text);
                if (dialog.Buttons.Count > 0)
                    text.AppendLine("  buttons: " + string.Join(" ", dialog.Buttons.OrderBy(b => -(int)b.Key)
                        .Select(b => "[" + b.Key.ToString().ToLowerInvariant() + ": " + b.Value.Text + (b.Value.Enabled ? "" : " (disabled)") + "]")));
            }
            lock (Recorded.Toasts)
            {
                foreach (string toast in Recorded.Toasts.Skip(_toastsSeen))
                    text.AppendLine("toast: " + toast);
                _toastsSeen = Recorded.Toasts.Count;
            }
            lock (Recorded.Snackbars)
            {
                foreach (Snackbar snackbar in Recorded.Snackbars.Skip(_snackbarsSeen))
                    text.AppendLine("snackbar: " + snackbar);
                _snackbarsSeen = Recorded.Snackbars.Count;
            }
            foreach (var shown in Notifications.Shown)
                text.AppendLine("notification " + shown.Id + ": " + shown.Notification);
            IReadOnlyList<Intent> intents = OtherIntents;
            foreach (Intent intent in intents.Skip(_intentsSeen))
                text.AppendLine("intent: " + Describe(intent));
            _intentsSeen = intents.Count;
            return text.ToString();
        });

        static string Describe(Intent intent)
        {
            Intent inner = intent.Action == Intent.ActionChooser ? intent.GetParcelableExtra(Intent.ExtraIntent) as Intent : null;
            if (inner != null)
                return "chooser \"" + intent.GetStringExtra(Intent.ExtraTitle) + "\" for " + Describe(inner);
            var parts = new List<string> { intent.Action ?? "(no action)" };
            if (intent.Data != null)
                parts.Add(intent.Data.ToString());
            if (intent.Type != null)
                parts.Add(intent.Type);
            Android.OS.Bundle extras = intent.Extras;
            if (extras != null)
                parts.AddRange(extras.KeySet().Select(k => k.Substring(k.LastIndexOf('.') + 1).ToLowerInvariant() + "=" + Quote(extras.Get(k) is string[] list ? string.Join(",", list) : extras.Get(k)?.ToString())));
            return string.Join(" ", parts);
        }

        static string Quote(string text) => "\"" + (text ?? "").Replace("\n", "\\n") + "\"";

        static void Dump(View view, int depth, StringBuilder text)
        {
            if (view.Visibility != ViewStates.Visible)
                return;
            string line = Describe(view);
            if (line != null)
            {
                text.Append(' ', 2 * depth + 2).AppendLine(line);
                depth++;
            }
            switch (view)
            {
                case ExpandableListView expandable:
                    foreach (var entry in expandable.Entries.Where(e => e.View.Visibility == ViewStates.Visible))
                        text.Append(' ', 2 * depth + 2).AppendLine(entry.Child < 0
                            ? "[" + entry.Group + "]" + (expandable.IsGroupExpanded(entry.Group) ? "v " : "> ") + RowText(entry.View)
                            : "  [" + entry.Group + "." + entry.Child + "] " + RowText(entry.View));
                    foreach (View footer in expandable.Footers)
                        Dump(footer, depth, text);
                    return;
                case ListView list:
                    for (int i = 0; i < list.Rows.Count; i++)
                        if (list.Rows[i].Visibility == ViewStates.Visible)
                            text.Append(' ', 2 * depth + 2).AppendLine("[" + i + "] " + RowText(list.Rows[i]));
                    foreach (View footer in list.Footers)
                        Dump(footer, depth, text);
                    return;
                case RecyclerView recycler:
                    for (int i = 0; i < recycler.Holders.Count; i++)
                        text.Append(' ', 2 * depth + 2).AppendLine("[" + i + "] " + RowText(recycler.Holders[i].ItemView));
                    return;
                case Spinner _:
                case TabLayout _:
                    return;
            }
            if (view is ViewGroup group)
                foreach (View child in group.ShownChildren.ToList())
                    Dump(child, depth, text);
        }

        /// <summary>A view's line: id name, type, text and state; null for containers without id.</summary>
        static string Describe(View view)
        {
            string id = view.Id == View.NoId ? null : ResourceTable.NameOf(view.Id);
            string state = "";
            switch (view)
            {
                case CompoundButton compound:
                    state = Quote(compound.Text) + (compound.Checked ? " [on]" : " [off]");
                    break;
                case EditText edit:
                    state = Quote(edit.Text) + (edit.Text.Length == 0 && edit.Hint != null ? " hint " + Quote(edit.Hint) : "");
                    break;
                case TextView label:
                    if (id == null && label.Text.Length == 0)
                        return null;
                    state = Quote(label.Text);
                    break;
                case Spinner spinner:
                    state = spinner.SelectedItemPosition < 0 ? "(empty)" : "= " + RowText(spinner.GetChildAt(0)) + " (" + spinner.SelectedItemPosition + " of " + spinner.Count + ")";
                    break;
                case NumberPicker picker:
                    state = "= " + picker.DisplayedValue;
                    break;
                case ProgressBar progress:
                    state = progress.Indeterminate ? "(busy)" : progress.Progress + "/" + progress.Max;
                    break;
                case TabLayout tabs:
                    state = string.Join(" ", Enumerable.Range(0, tabs.TabCount).Select(i => i == tabs.SelectedTabPosition ? "*" + tabs.TitleOf(i) + "*" : "[" + tabs.TitleOf(i) + "]"));
                    break;
                case Android.Support.V7.Widget.Toolbar toolbar:
                    state = toolbar.Title == null ? "" : Quote(toolbar.Title);
                    break;
                case TextInputLayout input:
                    if (id == null && string.IsNullOrEmpty(input.Error))
                        return null;
                    break;
                case Android.Webkit.WebView web:
                    // The page's URL, status and its text without markup.
                    if (web.Page != null)
                        state = web.Page + " " + Quote(System.Text.RegularExpressions.Regex.Replace(web.Page.Text ?? "", "<[^>]*>|\\s+", " ").Trim());
                    break;
                case ImageView image:
                    if (image.ImageResource != 0)
                        state = "@" + ResourceTable.NameOf(image.ImageResource);
                    break;
                default:
                    if (id == null)
                        return null;
                    break;
            }
            if (view is TextView textView && !string.IsNullOrEmpty(textView.Error))
                state += " error " + Quote(textView.Error);
            if (view is TextInputLayout layout && !string.IsNullOrEmpty(layout.Error))
                state += " error " + Quote(layout.Error);
            if (!view.Enabled)
                state += " (disabled)";
            return string.Join(" ", new[] { id ?? "-", view.GetType().Name, state.Trim() }.Where(p => p.Length > 0));
        }

        /// <summary>The texts of a row's shown text views, joined.</summary>
        static string RowText(View row)
        {
            if (row == null)
                return "";
            var texts = Descendants(row).Where(v => v is TextView && IsShownWithin(v, row)).Cast<TextView>()
                .Where(t => t.Text.Length > 0 || t is CompoundButton)
                .Select(t => t is CompoundButton c ? (c.Text.Length > 0 ? c.Text + " " : "") + (c.Checked ? "[on]" : "[off]") : t.Text);
            return string.Join(" | ", texts).Replace("\n", " ");
        }

        static bool IsShownWithin(View view, View root)
        {
            for (View v = view; v != null; v = v.ParentGroup)
            {
                if (v.Visibility != ViewStates.Visible)
                    return false;
                if (v == root)
                    return true;
            }
            return true;
        }
    }
}
