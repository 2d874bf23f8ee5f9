// Part of the Mac Catalyst host stand-in: finds the views of a page by x:Name, text or
// placeholder, acts on them as a user would, and prints what a page shows.
using System.Reflection;
using System.Text;

namespace MacHost;

public static class Commands
{
    /// <summary>The visible views under the element, in order, each with its x:Name if it has one.</summary>
    public static IEnumerable<(Element View, string? Name)> VisibleViews(Element root)
    {
        var names = new Dictionary<Element, string>();
        return Walk(root);

        IEnumerable<(Element, string?)> Walk(Element element)
        {
            if (element is VisualElement { IsVisible: false }) yield break;
            if (element.GetType().Assembly == typeof(MauiApp1.App).Assembly)
            {
                foreach (var field in element.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (field.GetValue(element) is Element named) names.TryAdd(named, field.Name);
            }
            yield return (element, names.GetValueOrDefault(element));
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
                foreach (var item in Walk(child))
                    yield return item;
        }
    }

    public static T? Find<T>(Page page, string key) where T : Element =>
        VisibleViews(page).Where(v => v.View is T && (v.Name == key || v.View switch
        {
            Button b => b.Text?.Trim() == key.Trim(),
            Entry e => e.Placeholder == key,
            _ => false,
        })).Select(v => (T)v.View).FirstOrDefault();

    public static string Type(Page page, string name, string text)
    {
        if (Find<Entry>(page, name) is not { } entry) return $"没有输入框 {name}";
        entry.Text = text;
        return $"已输入 {name}";
    }

    public static string Click(Page page, string name)
    {
        if (Find<Button>(page, name) is not { } button) return $"没有按钮 {name}";
        if (!button.IsEnabled) return $"按钮 {name} 不可用";
        button.SendClicked();
        return $"已点击 {name}";
    }

    public static string Check(Page page, string name)
    {
        if (Find<CheckBox>(page, name) is not { } box) return $"没有复选框 {name}";
        box.IsChecked = !box.IsChecked;
        return $"{name}: {(box.IsChecked ? "已勾选" : "未勾选")}";
    }

    public static string Describe(Page page)
    {
        var text = new StringBuilder($"==== {page.Title} ({page.GetType().Name}) ====\n");
        foreach (var (view, name) in VisibleViews(page))
        {
            var line = view switch
            {
                Label { Text: { Length: > 0 } t } => $"  {t}",
                Entry e => $"  [输入框 {name ?? "-"}] {e.Placeholder}: {e.Text}",
                Button b => $"  [按钮 {name ?? "-"}] {b.Text}{(b.IsEnabled ? "" : " (不可用)")}",
                CheckBox c => $"  [复选框 {name ?? "-"}] {(c.IsChecked ? "[x]" : "[ ]")}",
                ProgressBar p => $"  [进度 {name ?? "-"}] {(int)(p.Progress * 100)}%",
                _ => null,
            };
            if (line != null) text.AppendLine(line);
        }
        return text.ToString();
    }
}
