/*
 * Turns what a page shows into a flat list of nodes and uses that list three ways: "show" prints
 * it, "tap" searches it for something to click, and "enter" searches it for a named input. Walk
 * goes down the visual tree. It skips hidden elements and adds header nodes for lists, groups and
 * items. For collection views it builds one template instance per item itself and keeps it in a
 * weak per-view cache; items that vanish from the source are dropped after each walk. Names come
 * from the page's own fields, read by reflection once per page. Any failure is thrown as
 * HostCommandException.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

// ListView and its cells are obsolete in MAUI 10 but still work, and pages may use them.
#pragma warning disable CS0618

namespace BellaNiaHost;

/// <summary>A command the host could not carry out; Run prints its message as "error: ...".</summary>
public sealed class HostCommandException : Exception
{
    public HostCommandException(string message) : base(message)
    {
    }
}

/// <summary>
/// Reads and drives what a person would see: walks a page's visual tree (list items through
/// their item templates), prints it, and finds the control a "tap" or "enter" means.
/// Runs on the UI thread only.
/// </summary>
internal sealed class UiInspector
{
    // One template instance per list item, kept so bindings and taps stay on the same object.
    private readonly ConditionalWeakTable<ItemsView, Dictionary<object, Element>> _itemInstances = new();
    /// <summary>
    /// Maps each element to the name of the page field that holds it. The map is built by
    /// BuildNames the first time a page is looked up and is not rebuilt after that. The weak table
    /// drops the entry along with the page.
    /// </summary>
    private readonly ConditionalWeakTable<Page, Dictionary<Element, string>> _pageNames = new();
    /// <summary>
    /// This can be null if reflection finds no such method. TapView then falls back to running the
    /// recognizer's command. The parameter count is checked on each call.
    /// </summary>
    private static readonly MethodInfo s_sendTapped = typeof(TapGestureRecognizer).GetMethod(
        "SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>One line of the walk: an element, or a list/item header when Element is null.</summary>
    internal sealed class Node
    {
        public Element Element { get; init; }
        public string Header { get; init; }
        public int Indent { get; init; }
        public Page Page { get; init; }
        /// <summary>
        /// Set only for nodes inside a list item. It holds the owning ListView, ItemsView or
        /// BindableLayout layout, and SelectItem switches on it.
        /// </summary>
        public Element ListView { get; init; }
        public object Item { get; init; }
        /// <summary>
        /// The root of the item's content. TappableAncestor stops its upward search here, and
        /// SelectItem passes it as the tapped cell.
        /// </summary>
        public Element ItemRoot { get; init; }
    }

    // ---- show ----

    public IEnumerable<string> Describe(Shell shell, Window mainWindow, IEnumerable<Window> otherWindows)
    {
        // Output order is: route and title, then the main page, then one line per menu bar, then
        // every other window with its page indented one level.
        var page = CurrentPage(shell, mainWindow);
        if (shell != null)
        {
            yield return $"route: {shell.CurrentState?.Location}";
            if (!string.IsNullOrEmpty(shell.Title))
            {
                yield return $"title: {OneLine(shell.Title)}";
            }
        }
        foreach (var line in DescribePage(page, 0))
        {
            yield return line;
        }
        if (shell != null)
        {
            foreach (var bar in shell.MenuBarItems)
            {
                // MenuItems always builds paths as "Bar/...", so this strips the bar prefix. For
                // example, path "File/Recent/a.txt" under bar "File" prints as "Recent/a.txt".
                var items = string.Join(", ", MenuItems(bar).Select(m => m.Path.Substring(bar.Text.Length + 1)
                    + (m.Item.IsEnabled ? "" : " [disabled]")));
                yield return $"menu {bar.Text} [{(bar.IsEnabled ? "enabled" : "disabled")}]: {items}";
            }
        }
        // The main window counts as 1, so the first extra window prints as "window 2".
        var n = 1;
        foreach (var window in otherWindows)
        {
            n++;
            yield return $"window {n}:" + (string.IsNullOrEmpty(window.Title) ? "" : $" \"{OneLine(window.Title)}\"");
            // When a window's page is not a Shell, CurrentPage gets null and falls back to the
            // modal or to window.Page.
            foreach (var line in DescribePage(CurrentPage(window.Page as Shell, window), 1))
            {
                yield return line;
            }
        }
    }

    private IEnumerable<string> DescribePage(Page page, int indent)
    {
        var pad = new string(' ', indent * 2);
        if (page == null)
        {
            yield return pad + "page: (none)";
            yield break;
        }
        yield return pad + $"page: {page.GetType().Name}" + (string.IsNullOrEmpty(page.Title) ? "" : $" \"{OneLine(page.Title)}\"");
        foreach (var node in Walk(page, indent + 1))
        {
            // Header nodes print as they are. Element nodes that DescribeElement maps to null
            // (layouts, empty labels, idle indicators) print nothing, but their children are still
            // in the flat list, so nothing beneath them is lost.
            var text = node.Header ?? DescribeElement(node.Element, node.Page);
            if (text != null)
            {
                yield return new string(' ', node.Indent * 2) + text;
            }
        }
    }

    public static Page CurrentPage(Shell shell, Window window)
    {
        // A modal on top of the window wins over the Shell's current page, because that is what a
        // person sees.
        var modal = window?.Navigation?.ModalStack?.LastOrDefault();
        if (modal != null)
        {
            return modal;
        }
        if (shell != null)
        {
            return shell.CurrentPage;
        }
        return window?.Page;
    }

    private string DescribeElement(Element e, Page page)
    {
        var name = NameOf(e, page);
        // Only entries, pickers, checkboxes and steppers use this suffix. Buttons always print
        // their own enabled state, which comes from IsEnabled alone and not from their ancestors.
        var state = e is VisualElement ve && !ve.IsEnabled ? " [disabled]" : "";
        switch (e)
        {
            case Label label:
                var text = LabelText(label);
                // A label with no text is left out of the output entirely.
                return string.IsNullOrEmpty(text) ? null : $"label: {OneLine(text)}";
            case Button button:
                return $"button: {OneLine(button.Text)} [{(button.IsEnabled ? "enabled" : "disabled")}]";
            case Entry entry:
                return $"entry {name}: {OneLine(entry.Text)}{state}";
            case Picker picker:
                return $"picker {name}: {OneLine(PickerText(picker))} [{string.Join("|", picker.Items)}]{state}";
            case CheckBox check:
                return $"checkbox {name}: {check.IsChecked}{state}";
            case Stepper stepper:
                return $"stepper {name}: {stepper.Value.ToString(CultureInfo.InvariantCulture)}{state}";
            case ProgressBar progress:
                // For example, 0.5 prints as "0.5" and 0.33333 prints as "0.333".
                return $"progress {name}: {progress.Progress.ToString("0.###", CultureInfo.InvariantCulture)}";
            case ActivityIndicator busy:
                return busy.IsRunning ? $"busy {name}: running" : null;
            default:
                return null;
        }
    }

    // ---- walking ----

    public List<Node> Walk(Page page, int indent)
    {
        var nodes = new List<Node>();
        if (page != null)
        {
            // The page itself gets no node; only its descendants do.
            foreach (var child in Children(page))
            {
                WalkElement(child, indent, page, null, null, null, nodes);
            }
        }
        return nodes;
    }

    private void WalkElement(Element e, int indent, Page page, Element list, object item, Element itemRoot, List<Node> nodes)
    {
        // Skipping an invisible element skips its whole subtree, so hidden controls can never be
        // tapped or entered.
        if (e is VisualElement ve && !ve.IsVisible)
        {
            return;
        }
        // The element node comes before any list header, so a list prints its own line and then
        // "list NAME: N items" at the same indent.
        nodes.Add(new Node { Element = e, Indent = indent, Page = page, ListView = list, Item = item, ItemRoot = itemRoot });
        switch (e)
        {
            case ListView listView:
                WalkListView(listView, indent, page, nodes);
                return;
            case ItemsView itemsView:
                WalkItemsView(itemsView, indent, page, nodes);
                return;
        }
        // A layout with a BindableLayout items source already holds one child per item. Each child
        // serves as both the item root and the item, through its BindingContext.
        var bindableItems = e is BindableObject bo ? BindableLayout.GetItemsSource(bo) : null;
        if (bindableItems != null && e is Layout layout)
        {
            var children = layout.Children.OfType<Element>().ToList();
            nodes.Add(new Node { Header = $"list {NameOf(e, page)}: {children.Count} items", Indent = indent });
            var i = 0;
            foreach (var child in children)
            {
                nodes.Add(new Node { Header = $"item {i}:", Indent = indent + 1 });
                WalkElement(child, indent + 2, page, e, child.BindingContext, child, nodes);
                i++;
            }
            return;
        }
        foreach (var child in Children(e))
        {
            // Ordinary children keep the current list, item and item root, so an element nested
            // deep in a row still knows which row it belongs to.
            WalkElement(child, indent, page, list, item, itemRoot, nodes);
        }
    }

    private static IEnumerable<Element> Children(Element e)
    {
        if (e is ViewCell viewCell)
        {
            // A ViewCell walks into its View as its only child.
            return viewCell.View != null ? new Element[] { viewCell.View } : Array.Empty<Element>();
        }
        if (e is IVisualTreeElement vte)
        {
            return vte.GetVisualChildren().OfType<Element>().ToList();
        }
        return Array.Empty<Element>();
    }

    private void WalkItemsView(ItemsView view, int indent, Page page, List<Node> nodes)
    {
        // A null ItemsSource counts as zero items. The source is enumerated once here.
        var source = view.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
        var grouped = view is GroupableItemsView g && g.IsGrouped;
        // The cache is per view, so the same item object in two views gets two separate instances.
        var cache = _itemInstances.GetOrCreateValue(view);
        var live = new HashSet<object>();
        if (!grouped)
        {
            nodes.Add(new Node { Header = $"list {NameOf(view, page)}: {source.Count} items", Indent = indent });
            for (var i = 0; i < source.Count; i++)
            {
                AddItem(view, view.ItemTemplate, source[i], $"item {i}:", indent + 1, page, cache, live, nodes);
            }
        }
        else
        {
            var groupable = (GroupableItemsView)view;
            nodes.Add(new Node { Header = $"list {NameOf(view, page)}: {source.Count} groups", Indent = indent });
            for (var gi = 0; gi < source.Count; gi++)
            {
                var group = source[gi];
                if (groupable.GroupHeaderTemplate != null)
                {
                    AddItem(view, groupable.GroupHeaderTemplate, group, $"group {gi}:", indent + 1, page, cache, live, nodes);
                }
                else
                {
                    nodes.Add(new Node { Header = $"group {gi}: {OneLine(group?.ToString())}", Indent = indent + 1 });
                }
                var members = (group as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                for (var i = 0; i < members.Count; i++)
                {
                    AddItem(view, view.ItemTemplate, members[i], $"item {gi}.{i}:", indent + 2, page, cache, live, nodes);
                }
            }
        }
        // Removes instances for items that were not seen in this walk. ToList copies the keys
        // first, because removing from a Dictionary while enumerating its Keys would throw.
        foreach (var stale in cache.Keys.Where(k => !live.Contains(k)).ToList())
        {
            cache.Remove(stale);
        }
    }

    private void AddItem(ItemsView view, DataTemplate template, object item, string header, int indent, Page page,
        Dictionary<object, Element> cache, HashSet<object> live, List<Node> nodes)
    {
        // Dictionary keys cannot be null, so null items share the DBNull.Value key and therefore
        // one instance. Items that compare Equal also share one instance, which is walked once per
        // occurrence.
        var key = item ?? DBNull.Value;
        // A cached root is reused only while its BindingContext still equals the item. A missing
        // or rebound instance is realized again, which replaces the old one.
        if (!cache.TryGetValue(key, out var root) || !Equals(root.BindingContext, item))
        {
            root = Realize(view, template, item);
            cache[key] = root;
        }
        live.Add(key);
        nodes.Add(new Node { Header = header, Indent = indent });
        WalkElement(root, indent + 1, page, view, item, root, nodes);
    }

    /// <summary>
    /// A template selector is resolved to a concrete template per item. With no template, or
    /// content that is not an Element, a Label showing item.ToString() stands in, so the item can
    /// still be shown and matched.
    /// </summary>
    private static Element Realize(Element owner, DataTemplate template, object item)
    {
        if (template is DataTemplateSelector selector)
        {
            template = selector.SelectTemplate(item, owner);
        }
        Element root;
        if (template == null)
        {
            root = new Label { Text = item?.ToString() };
        }
        else
        {
            var content = template.CreateContent();
            root = content as Element ?? new Label { Text = content?.ToString() };
        }
        // Setting Parent lets upward walks such as IsEffectivelyEnabled and TappableAncestor reach
        // the list and the page from inside an item.
        root.Parent = owner;
        root.BindingContext = item;
        return root;
    }

    private void WalkListView(ListView view, int indent, Page page, List<Node> nodes)
    {
        // ListView builds its own cells, so they are walked directly and not cached here.
        var templated = ((ITemplatedItemsView<Cell>)view).TemplatedItems;
        if (!view.IsGroupingEnabled)
        {
            nodes.Add(new Node { Header = $"list {NameOf(view, page)}: {templated.Count} items", Indent = indent });
            for (var i = 0; i < templated.Count; i++)
            {
                var cell = templated[i];
                nodes.Add(new Node { Header = $"item {i}:", Indent = indent + 1 });
                WalkElement(cell, indent + 2, page, view, cell.BindingContext, cell, nodes);
            }
            return;
        }
        nodes.Add(new Node { Header = $"list {NameOf(view, page)}: {templated.Count} groups", Indent = indent });
        for (var gi = 0; gi < templated.Count; gi++)
        {
            var group = templated.GetGroup(gi);
            nodes.Add(new Node { Header = $"group {gi}:", Indent = indent + 1 });
            // Group headers are walked only when the group has header content. The group line is
            // printed either way.
            if (group.HeaderContent != null)
            {
                WalkElement(group.HeaderContent, indent + 2, page, view, group.BindingContext, group.HeaderContent, nodes);
            }
            for (var i = 0; i < group.Count; i++)
            {
                var cell = group[i];
                nodes.Add(new Node { Header = $"item {gi}.{i}:", Indent = indent + 2 });
                WalkElement(cell, indent + 3, page, view, cell.BindingContext, cell, nodes);
            }
        }
    }

    // ---- tap ----

    /// <summary>Finds what a person would click for TEXT and clicks it. Returns a description of what was run.</summary>
    public string Tap(string text, IEnumerable<Page> pages, Shell shell)
    {
        // There are two passes: exact first, then trimmed and case-insensitive. An exact match on
        // a later page or in a menu therefore beats a loose match on the first page.
        foreach (var exact in new[] { true, false })
        {
            foreach (var page in pages)
            {
                var result = TapOnPage(text, page, exact);
                if (result != null)
                {
                    return result;
                }
            }
            if (shell != null)
            {
                foreach (var bar in shell.MenuBarItems)
                {
                    foreach (var (path, item) in MenuItems(bar))
                    {
                        // A menu item matches by its own text or by its full path; for example,
                        // "Open" or "File/Open".
                        if (Matches(item.Text, text, exact) || Matches(path, text, exact))
                        {
                            return ActivateMenuItem(item, $"menu {path}", bar.IsEnabled);
                        }
                    }
                }
            }
        }
        throw new HostCommandException($"nothing to tap with text '{text}'");
    }

    private string TapOnPage(string text, Page page, bool exact)
    {
        // Header nodes are dropped, so only real elements can be tapped.
        var nodes = Walk(page, 0).Where(n => n.Element != null).ToList();
        // Controls that act on a click come first; a list row whose text matches is selected only
        // when nothing else on the page answers to the text.
        foreach (var node in nodes)
        {
            var e = node.Element;
            switch (e)
            {
                case Button button when Matches(button.Text, text, exact):
                    return ClickButton(button);
                // A tappable view that is not a button matches by AutomationId, not by any text it
                // contains.
                case View view when HasTap(view) && Matches(view.AutomationId, text, exact):
                    return TapView(view, text);
                case Label label when Matches(LabelText(label), text, exact):
                    // For a label inside a tappable container, such as a tile, the nearest
                    // tappable ancestor is tapped. The search stops at the item root, or at the
                    // page outside lists, so it cannot climb out of the label's own row.
                    var target = TappableAncestor(label, node.ItemRoot ?? (Element)page);
                    if (target != null)
                    {
                        return TapView(target, text);
                    }
                    break;
            }
        }
        foreach (var node in nodes.Where(n => n.ListView != null && n.Element is Label l && Matches(LabelText(l), text, exact)))
        {
            // Returns null for lists that cannot select, so the search moves on to the next
            // matching label.
            var selected = SelectItem(node);
            if (selected != null)
            {
                return selected;
            }
        }
        return null;
    }

    private string ClickButton(Button button)
    {
        // IsEffectivelyEnabled already checks the button itself, so this also rejects a button
        // whose container is disabled.
        if (!button.IsEnabled || !IsEffectivelyEnabled(button))
        {
            throw new HostCommandException($"'{button.Text}' is disabled");
        }
        // This runs in the order a real click takes: press, release, click.
        IButton b = button;
        b.Pressed();
        b.Released();
        b.Clicked();
        return $"button '{button.Text}'";
    }

    private static string TapView(View view, string text)
    {
        if (!view.IsEnabled || !IsEffectivelyEnabled(view))
        {
            throw new HostCommandException($"'{text}' is disabled");
        }
        // Single-tap recognizers are preferred. If a view has only double-tap or other multi-tap
        // recognizers, those are fired instead.
        var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1).ToList();
        if (taps.Count == 0)
        {
            taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
        }
        foreach (var tap in taps)
        {
            if (s_sendTapped != null)
            {
                // One overload takes a second argument, which is passed as null here.
                var args = s_sendTapped.GetParameters().Length == 2 ? new object[] { view, null } : new object[] { view };
                s_sendTapped.Invoke(tap, args);
            }
            else if (tap.Command?.CanExecute(tap.CommandParameter) == true)
            {
                tap.Command.Execute(tap.CommandParameter);
            }
        }
        return $"tile '{text}'";
    }

    private static string SelectItem(Node node)
    {
        switch (node.ListView)
        {
            case ListView listView:
                var templated = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
                var cell = node.ItemRoot as Cell;
                if (listView.IsGroupingEnabled)
                {
                    // For grouped lists, the row index is the position inside its group; for
                    // example, the third item of the second group gives (1, 2).
                    var pos = templated.GetGroupAndIndexOfItem(node.Item);
                    listView.NotifyRowTapped(pos.Item1, pos.Item2, cell);
                }
                else
                {
                    listView.NotifyRowTapped(templated.GetGlobalIndexOfItem(node.Item), cell);
                }
                return $"list item {node.Item}";
            // A list with SelectionMode None is not selectable and falls through to null. In
            // multiple mode, an item that is already selected is not added twice.
            case SelectableItemsView selectable when selectable.SelectionMode != SelectionMode.None:
                if (selectable.SelectionMode == SelectionMode.Single)
                {
                    selectable.SelectedItem = node.Item;
                }
                else if (!selectable.SelectedItems.Contains(node.Item))
                {
                    selectable.SelectedItems.Add(node.Item);
                }
                return $"list item {node.Item}";
            default:
                return null;
        }
    }

    private static string ActivateMenuItem(MenuItem item, string what, bool parentEnabled)
    {
        // An item under a disabled menu bar counts as disabled even when the item itself is
        // enabled.
        if (!parentEnabled || !item.IsEnabled)
        {
            throw new HostCommandException($"{what} is disabled");
        }
        ((IMenuItemController)item).Activate();
        return what;
    }

    private static IEnumerable<(string Path, MenuItem Item)> MenuItems(MenuBarItem bar)
    {
        foreach (var child in bar)
        {
            foreach (var entry in MenuItems(bar.Text, child))
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// Submenus add their text to the path and yield only their children, and separators are
    /// skipped. For example, File &gt; Recent &gt; a.txt gives "File/Recent/a.txt".
    /// </summary>
    private static IEnumerable<(string Path, MenuItem Item)> MenuItems(string prefix, IMenuElement element)
    {
        if (element is MenuFlyoutSubItem sub)
        {
            foreach (var child in sub)
            {
                foreach (var entry in MenuItems(prefix + "/" + sub.Text, child))
                {
                    yield return entry;
                }
            }
        }
        else if (element is MenuItem item && element is not MenuFlyoutSeparator)
        {
            yield return (prefix + "/" + item.Text, item);
        }
    }

    private static bool HasTap(View view)
    {
        return view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
    }

    private static View TappableAncestor(Element e, Element stop)
    {
        // The search starts at the element itself. It checks the stop element too, then stops.
        for (var cur = e; cur != null; cur = cur.Parent)
        {
            if (cur is View v && HasTap(v))
            {
                return v;
            }
            if (cur == stop)
            {
                break;
            }
        }
        return null;
    }

    private static bool IsEffectivelyEnabled(Element e)
    {
        // The element counts as disabled if it, or any element on its Parent chain, has IsEnabled
        // false.
        for (var cur = e; cur != null; cur = cur.Parent)
        {
            if (cur is VisualElement ve && !ve.IsEnabled)
            {
                return false;
            }
        }
        return true;
    }

    // ---- enter ----

    public string Enter(string name, string value, IEnumerable<Page> pages)
    {
        // Pages are tried in the caller's order, and the first page with a match wins.
        foreach (var page in pages)
        {
            var target = FindNamed(name, page);
            if (target != null)
            {
                SetValue(target, name, value);
                return $"{target.GetType().Name} {name}";
            }
        }
        throw new HostCommandException($"no input named '{name}'");
    }

    private Element FindNamed(string name, Page page)
    {
        foreach (var node in Walk(page, 0).Where(n => n.Element != null))
        {
            // Both the AutomationId and the field name are compared exactly and case-sensitively.
            // The first node in walk order wins.
            if (node.Element.AutomationId == name || NameOf(node.Element, page) == name)
            {
                return node.Element;
            }
        }
        return null;
    }

    private static void SetValue(Element target, string name, string value)
    {
        // Disabled inputs are rejected before the type switch, so the "takes no input" message
        // only appears for enabled elements.
        if (target is VisualElement ve && (!ve.IsEnabled || !IsEffectivelyEnabled(ve)))
        {
            throw new HostCommandException($"'{name}' is disabled");
        }
        switch (target)
        {
            case Entry entry:
                if (entry.IsReadOnly)
                {
                    throw new HostCommandException($"'{name}' is read-only");
                }
                entry.Text = value;
                break;
            case Picker picker:
                var items = picker.Items.ToList();
                // An exact item match is tried first, then a trimmed, case-insensitive one. For
                // example, " red " selects the item "Red".
                var index = items.IndexOf(value);
                if (index < 0)
                {
                    index = items.FindIndex(i => string.Equals(i?.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase));
                }
                if (index < 0)
                {
                    throw new HostCommandException($"'{name}' has no item '{value}' (items: {string.Join("|", items)})");
                }
                picker.SelectedIndex = index;
                break;
            case CheckBox check:
                check.IsChecked = ParseBool(value);
                break;
            case Stepper stepper:
                stepper.Value = ParseDouble(value);
                break;
            default:
                throw new HostCommandException($"'{name}' ({target.GetType().Name}) takes no input");
        }
    }

    private static bool ParseBool(string value)
    {
        // The value is trimmed and lowercased first, so " YES " counts as true.
        switch (value.Trim().ToLowerInvariant())
        {
            case "true": case "yes": case "on": case "1": case "checked":
                return true;
            case "false": case "no": case "off": case "0": case "unchecked":
                return false;
            default:
                throw new HostCommandException($"not a yes/no value: '{value}'");
        }
    }

    private static double ParseDouble(string value)
    {
        // This uses the invariant culture without thousands separators, so "1.5" parses and "1,5"
        // fails.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
        {
            throw new HostCommandException($"not a number: '{value}'");
        }
        return d;
    }

    // ---- names and text ----

    /// <summary>x:Name (the page's generated field), else AutomationId, else "-".</summary>
    private string NameOf(Element e, Page page)
    {
        if (page != null)
        {
            // GetValue runs BuildNames only when the page has no entry yet.
            var names = _pageNames.GetValue(page, BuildNames);
            if (names.TryGetValue(e, out var name))
            {
                return name;
            }
        }
        return string.IsNullOrEmpty(e.AutomationId) ? "-" : e.AutomationId;
    }

    private static Dictionary<Element, string> BuildNames(Page page)
    {
        var names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
        // Fields are read from the page's runtime type upward, stopping before ContentPage, so
        // framework fields are ignored. If a page does not derive from ContentPage, the loop runs
        // up to object.
        for (var type = page.GetType(); type != null && type != typeof(ContentPage); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                // Reference equality keeps distinct elements apart even if Equals is overridden.
                // When two fields hold the same element, the one on the most derived type wins.
                if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(page) is Element el && !names.ContainsKey(el))
                {
                    names[el] = field.Name;
                }
            }
        }
        return names;
    }

    private static string LabelText(Label label)
    {
        // Text wins when set. Otherwise the spans are joined with no separator; with no formatted
        // text either, the null or empty Text is returned.
        if (!string.IsNullOrEmpty(label.Text))
        {
            return label.Text;
        }
        if (label.FormattedText != null)
        {
            var sb = new StringBuilder();
            foreach (var span in label.FormattedText.Spans)
            {
                sb.Append(span.Text);
            }
            return sb.ToString();
        }
        return label.Text;
    }

    private static string PickerText(Picker picker)
    {
        // Uses the item at SelectedIndex when it is in range, else SelectedItem as a string, else
        // "".
        if (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count)
        {
            return picker.Items[picker.SelectedIndex];
        }
        return picker.SelectedItem?.ToString() ?? "";
    }

    private static bool Matches(string candidate, string text, bool exact)
    {
        // A null candidate never matches, even in loose mode.
        if (candidate == null)
        {
            return false;
        }
        return exact ? candidate == text : string.Equals(candidate.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    internal static string OneLine(string s)
    {
        // "\r\n" is replaced first so it becomes one "\n" and not two; null becomes "".
        return s?.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n") ?? "";
    }
}
