// Stands in for the screen and keyboard: commands on standard input, run on the main-thread loop.
//   tree                      the current page's elements: type, #name, "text", [hidden] [disabled] [selected],
//                             a picker's = "selected item" of [items], context menus under their element,
//                             then the menu bar (the MenuBarItems of the window's pages)
//   set NAME TEXT             types TEXT into the named entry, editor or search bar; selects the picker
//                             item whose display text is TEXT
//   tap NAME [shift] [cmd] [double]  taps the named button, menu item, check box, switch or tap-gesture view;
//                             a tap in a cell of a selectable CollectionView also selects its item;
//                             a tap on a search bar presses its search key; "double" fires the
//                             double-tap recognizers instead; a "text" of a table cell taps that cell
//   answer TEXT | cancel      answers the open question (alert, action sheet, prompt, file picker)
//   size W H                  resizes the key window to W x H points (the next layout pass uses it)
//   close                     closes the key window
// A name is an element's x:Name (StyleId) or AutomationId, the "text" the tree shows for it, or Type[N],
// the Nth element of that type (e.g. Switch[2]) that a person can reach.
// The items of a CollectionView are its realized cells (StandInItemsView.cs); context menu and menu
// bar items are tapped by their text like buttons. Under a view whose platform view holds a
// UITableView, the tree lists its visible cells as Cell "texts of the cell's labels".
using System.Reflection;
using CoreGraphics;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Melreto.Stubs.Apple;

internal static class StandInConsole
{
    private static readonly Queue<(string Text, Func<string?, bool> Answer)> questions = new();
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    internal static void Start(NSRunLoop loop)
    {
        var reader = new Thread(() =>
        {
            while (Console.In.ReadLine() is { } line)
            {
                loop.Post(() => Execute(line));
            }
        })
        { IsBackground = true, Name = "stand-in console" };
        reader.Start();
        Print("stand-in console: tree | set NAME TEXT | tap NAME [shift] [cmd] [double] | answer TEXT | cancel | size W H | close");
    }

    /// <summary>Queues a question; answer gets the text (null on cancel) and returns false to keep asking.</summary>
    internal static void Ask(string question, Func<string?, bool> answer)
    {
        questions.Enqueue((question, answer));
        if (questions.Count == 1)
        {
            Print("? " + question);
        }
    }

    internal static Task<bool> DisplayAlert(Page page, AlertArguments alert)
    {
        var result = new TaskCompletionSource<bool>();
        Ask($"[alert] {alert.Title}: {alert.Message} [{string.Join("] [", new[] { alert.Accept, alert.Cancel }.OfType<string>())}]", answer =>
        {
            if (answer is not null && !Same(answer, alert.Accept) && !Same(answer, alert.Cancel))
            {
                return false;
            }

            result.SetResult(answer is not null && Same(answer, alert.Accept));
            return true;
        });
        return result.Task;
    }

    internal static Task<string> DisplayActionSheet(Page page, ActionSheetArguments sheet)
    {
        var result = new TaskCompletionSource<string>();
        var choices = sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel).OfType<string>().ToList();
        Ask($"[sheet] {sheet.Title} [{string.Join("] [", choices)}]", answer =>
        {
            var choice = answer is null ? sheet.Cancel : choices.FirstOrDefault(option => Same(answer, option));
            if (answer is not null && choice is null)
            {
                return false;
            }

            result.SetResult(choice!);
            return true;
        });
        return result.Task;
    }

    internal static Task<string> DisplayPrompt(Page page, PromptArguments prompt)
    {
        var result = new TaskCompletionSource<string>();
        Ask($"[prompt] {prompt.Title}: {prompt.Message} (initial \"{prompt.InitialValue}\")", answer =>
        {
            result.SetResult(answer is not null && prompt.MaxLength >= 0 && answer.Length > prompt.MaxLength ? answer[..prompt.MaxLength] : answer!);
            return true;
        });
        return result.Task;
    }

    internal static IEnumerable<IVisualTreeElement> Descendants(IVisualTreeElement element)
    {
        foreach (var child in Children(element))
        {
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>An element's children, then its context menu (FlyoutBase.ContextFlyout) when it is not one of them.</summary>
    private static IEnumerable<IVisualTreeElement> Children(IVisualTreeElement element)
        => element is BindableObject bindable && FlyoutBase.GetContextFlyout(bindable) is IVisualTreeElement menu && !element.GetVisualChildren().Contains(menu)
            ? element.GetVisualChildren().Append(menu) : element.GetVisualChildren();

    /// <summary>The menu bar: the MenuBarItems of the window's page and the pages it shows (not of a modal).</summary>
    private static IEnumerable<Element> MenuBar()
    {
        for (var page = StandInPlatform.KeyWindow?.Page; page is not null; page = page switch
        {
            NavigationPage navigation => navigation.CurrentPage,
            TabbedPage tabbed => tabbed.CurrentPage,
            FlyoutPage flyout => flyout.IsPresented ? flyout.Flyout : flyout.Detail,
            _ => null,
        })
        {
            foreach (var bar in page.MenuBarItems)
            {
                yield return bar;
            }
        }
    }

    private static void Execute(string line)
    {
        var words = SplitCommand(line.Trim());
        var page = CurrentPage();
        switch (words.FirstOrDefault()?.ToLowerInvariant())
        {
            case null:
                return;
            case "tree" when page is not null:
                PrintTree(page, 0);
                MenuBar().ToList().ForEach(bar => PrintTree(bar, 0));
                return;
            case "set" when words.Length > 1:
                Set(page, words[1], words.Length > 2 ? words[2] : string.Empty);
                return;
            case "tap" when words.Length > 1:
                Tap(page, words[1], line.Contains(" shift", StringComparison.OrdinalIgnoreCase), line.Contains(" cmd", StringComparison.OrdinalIgnoreCase), line.Contains(" double", StringComparison.OrdinalIgnoreCase));
                return;
            case "click" or "drag" when words.Length > 1:
                Point(page, words[1], line);
                return;
            case "answer":
                Answer(line.Trim().Length > 6 ? line.Trim()[7..] : string.Empty);
                return;
            case "cancel":
                Answer(null);
                return;
            case "size" when words.Length > 2 && double.TryParse(words[1], out var width) && double.TryParse(words[2], out var height):
                StandInPlatform.Resize(width, height);
                return;
            case "close" when StandInPlatform.KeyWindow is { } window:
                StandInPlatform.Close(window);
                return;
            default:
                Print($"cannot '{line.Trim()}' now");
                return;
        }
    }

    private static void Answer(string? answer)
    {
        if (!questions.TryPeek(out var question))
        {
            Print("no open question");
            return;
        }

        if (!question.Answer(answer))
        {
            Print($"'{answer}' does not answer: {question.Text}");
            return;
        }

        questions.Dequeue();
        if (questions.TryPeek(out var next))
        {
            Print("? " + next.Text);
        }
    }

    private static void Set(Page? page, string name, string text)
    {
        var found = Find(page, name);
        if (found is not InputView and not Picker)
        {
            Print($"no entry named {name}");
        }
        else if (Refuses(found))
        {
            Print($"{name} is hidden or disabled");
        }
        else if (found is Picker picker)
        {
            var index = picker.Items.ToList().FindIndex(item => Same(text.Trim('"'), item));
            if (index < 0)
            {
                Print($"{name} has no item {text}");
            }
            else
            {
                picker.SelectedIndex = index;
            }
        }
        else
        {
            ((InputView)found).Text = text;
        }
    }

    private static void Tap(Page? page, string name, bool shift, bool command, bool twice)
    {
        var found = Find(page, name);
        if (found is null && TableCells(page).FirstOrDefault(cell => Same(name.Trim('"'), CellText(cell))) is { } tableCell)
        {
            tableCell.GestureRecognizers.OfType<UIKit.UITapGestureRecognizer>().Where(tap => tap.NumberOfTapsRequired == (twice ? 2 : 1)).ToList().ForEach(tap => tap.Action());
            return;
        }

        var element = Tappable(found);
        if (element is not null && Refuses(element))
        {
            Print($"{name} is hidden or disabled");
            return;
        }

        CGEventSource.SetFlagsState((shift ? CGEventFlags.Shift : 0) | (command ? CGEventFlags.Command : 0));
        try
        {
            var taps = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>()
                .Where(tap => tap.NumberOfTapsRequired == (twice ? 2 : 1) && tap.Buttons.HasFlag(ButtonsMask.Primary)).ToList() ?? [];
            var cell = found is null || element is IButton or MenuItem or CheckBox or Switch or RadioButton ? null
                : Ancestors(found).FirstOrDefault(candidate => candidate.Parent is SelectableItemsView { SelectionMode: not SelectionMode.None } items
                    && items.ItemsSource?.Cast<object>().Contains(candidate.BindingContext) == true);
            switch (element)
            {
                case IButton button:
                    button.Pressed();
                    button.Released();
                    button.Clicked();
                    break;
                case MenuItem item:
                    ((IMenuItemController)item).Activate();
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = !checkBox.IsChecked;
                    break;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case RadioButton radio:
                    radio.IsChecked = true;
                    break;
                case SearchBar searchBar:
                    ((ISearchBarController)searchBar).OnSearchButtonPressed();
                    break;
                case View view when taps.Count > 0:
                    taps.ForEach(tap => SendTapped.Invoke(tap, [view, null]));
                    break;
                case not null when cell is not null:
                    break;
                default:
                    Print($"nothing to tap named {name}");
                    break;
            }

            Select(cell);
        }
        finally
        {
            CGEventSource.SetFlagsState(CGEventFlags.None);
        }
    }

    /// <summary>A tap on a cell of a selectable items view selects its item (toggles it when several may be).</summary>
    private static void Select(Element? cell)
    {
        switch (cell?.Parent)
        {
            case SelectableItemsView { SelectionMode: SelectionMode.Single } single:
                single.SelectedItem = cell.BindingContext;
                break;
            case SelectableItemsView { SelectionMode: SelectionMode.Multiple } multiple when !multiple.SelectedItems.Remove(cell.BindingContext):
                multiple.SelectedItems.Add(cell.BindingContext);
                break;
        }
    }

    /// <summary>
    /// The mouse: "click NAME X Y" or "drag NAME X1 Y1 X2 Y2", with "right", "shift" and "cmd" after
    /// them. Points are in the view's units, or percentages of its size ("50%"). The view's handler
    /// gets Pressed, Moved and Released through its "StandInPointer" command.
    /// </summary>
    private static void Point(Page? page, string name, string line)
    {
        if (Find(page, name) is not View view || Refuses(view))
        {
            Print($"nothing to point at named {name}");
            return;
        }

        var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var numbers = tokens.Skip(name.Contains(' ') ? name.Split(' ').Length + 1 : 2)
            .TakeWhile(token => double.TryParse(token.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture, out _))
            .Select((token, index) => double.Parse(token.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture)
                * (token.EndsWith('%') ? (index % 2 == 0 ? view.Width : view.Height) / 100d : 1d))
            .ToArray();
        if (numbers.Length < 2)
        {
            Print($"where on {name}?");
            return;
        }

        bool right = line.Contains(" right", StringComparison.OrdinalIgnoreCase);
        var from = new Microsoft.Maui.Graphics.Point(numbers[0], numbers[1]);
        var to = numbers.Length >= 4 ? new Microsoft.Maui.Graphics.Point(numbers[2], numbers[3]) : from;
        CGEventSource.SetFlagsState((line.Contains(" shift", StringComparison.OrdinalIgnoreCase) ? CGEventFlags.Shift : 0)
            | (line.Contains(" cmd", StringComparison.OrdinalIgnoreCase) ? CGEventFlags.Command : 0));
        try
        {
            view.Handler?.Invoke("StandInPointer", ("Pressed", from, right));
            if (to != from)
            {
                view.Handler?.Invoke("StandInPointer", ("Moved", to, right));
            }

            view.Handler?.Invoke("StandInPointer", ("Released", to, right));
        }
        finally
        {
            CGEventSource.SetFlagsState(CGEventFlags.None);
        }
    }

    private static Page? CurrentPage()
    {
        var window = StandInPlatform.KeyWindow;
        var page = window?.Navigation.ModalStack.LastOrDefault() ?? window?.Page;
        while (true)
        {
            var shown = page switch
            {
                NavigationPage navigation => navigation.CurrentPage,
                TabbedPage tabbed => tabbed.CurrentPage,
                FlyoutPage flyout => flyout.IsPresented ? flyout.Flyout : flyout.Detail,
                _ => null,
            };
            if (shown is null)
            {
                return page;
            }

            page = shown;
        }
    }

    /// <summary>
    /// A name in double quotes is the text the tree shows for an element (an entry's placeholder
    /// without its parentheses); one a person can reach is preferred. Any other name is an x:Name or
    /// AutomationId.
    /// </summary>
    private static Element? Find(Page? page, string name)
    {
        if (page is null)
        {
            return null;
        }

        var elements = new IVisualTreeElement[] { page }.Concat(Descendants(page)).OfType<Element>().Concat(page.ToolbarItems)
            .Concat(MenuBar().SelectMany(bar => Descendants(bar).OfType<Element>().Prepend(bar))).ToList();
        if (System.Text.RegularExpressions.Regex.Match(name, @"^(\w+)\[(\d+)\]$") is { Success: true } typed)
        {
            return elements.Where(element => element.GetType().Name == typed.Groups[1].Value && !Refuses(element))
                .ElementAtOrDefault(int.Parse(typed.Groups[2].Value) - 1);
        }

        if (name.Length < 2 || name[0] != '"' || name[^1] != '"')
        {
            return elements.FirstOrDefault(element => element.StyleId == name || element.AutomationId == name);
        }

        var text = name[1..^1];
        var shown = elements.Where(element => Same(text, ShownText(element)) || element is InputView input && Same(text, input.Placeholder)).ToList();
        return shown.OrderBy(element => ShownText(element) == text ? 0 : 1).FirstOrDefault(element => !Refuses(element)) ?? shown.FirstOrDefault();
    }

    /// <summary>"set NAME TEXT" and "tap NAME ...", where NAME may be a "quoted text" with spaces.</summary>
    private static string[] SplitCommand(string line)
    {
        var verb = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (verb.Length < 2 || !verb[1].StartsWith('"') || verb[1].IndexOf('"', 1) is var end && end < 0)
        {
            return line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        }

        var rest = verb[1][(end + 1)..].Trim();
        return rest.Length > 0 ? [verb[0], verb[1][..(end + 1)], rest] : [verb[0], verb[1][..(end + 1)]];
    }

    /// <summary>A tap on text inside a button-like container goes to the nearest one that reacts.</summary>
    private static Element? Tappable(Element? element)
        => element is null ? null : Ancestors(element).FirstOrDefault(candidate => candidate is IButton or MenuItem or CheckBox or Switch or RadioButton
            || candidate is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) ?? element;

    /// <summary>A person cannot reach an element (or menu item) that is disabled or inside anything hidden.</summary>
    private static bool Refuses(Element element)
        => element is VisualElement { IsEnabled: false } or MenuItem { IsEnabled: false } || Ancestors(element).OfType<VisualElement>().Any(visual => !visual.IsVisible);

    private static IEnumerable<Element> Ancestors(Element element)
    {
        for (Element? current = element; current is not null; current = current.Parent)
        {
            yield return current;
        }
    }

    private static void PrintTree(IVisualTreeElement element, int depth)
    {
        var line = new System.Text.StringBuilder(new string(' ', depth * 2)).Append(element.GetType().Name);
        if (element is Element named && (string.IsNullOrEmpty(named.StyleId) ? named.AutomationId : named.StyleId) is { Length: > 0 } name)
        {
            line.Append(" #").Append(name);
        }

        var text = element is InputView { Placeholder.Length: > 0 } empty && string.IsNullOrEmpty(empty.Text) ? "(" + empty.Placeholder + ")" : ShownText(element);
        if (!string.IsNullOrEmpty(text))
        {
            line.Append(" \"").Append(text.ReplaceLineEndings(" ")).Append('"');
        }

        if (element is VisualElement visual)
        {
            line.Append(visual.IsVisible ? string.Empty : " [hidden]").Append(visual.IsEnabled ? string.Empty : " [disabled]");
        }

        if (element is Picker picker)
        {
            line.Append(" = \"").Append(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : string.Empty).Append("\" of [").AppendJoin('|', picker.Items).Append(']');
        }

        line.Append(element is MenuItem { IsEnabled: false } ? " [disabled]" : string.Empty);

        if (element is Element { Parent: SelectableItemsView items } cell && items.SelectionMode != SelectionMode.None
            && (Equals(items.SelectedItem, cell.BindingContext) || items.SelectedItems.Contains(cell.BindingContext)))
        {
            line.Append(" [selected]");
        }

        Print(line.ToString());
        foreach (var tableCell in element is IView { Handler.PlatformView: UIKit.UIView table } ? Tables(table).SelectMany(found => found.VisibleCells) : [])
        {
            Print(new string(' ', depth * 2 + 2) + "Cell \"" + CellText(tableCell) + "\"");
        }

        foreach (var child in Children(element))
        {
            PrintTree(child, depth + 1);
        }
    }

    /// <summary>The table views in a platform view's tree.</summary>
    private static IEnumerable<UIKit.UITableView> Tables(UIKit.UIView view)
        => view is UIKit.UITableView table ? [table] : view.Subviews.SelectMany(Tables);

    /// <summary>The visible cells of the tables under the page's reachable views.</summary>
    private static IEnumerable<UIKit.UITableViewCell> TableCells(Page? page)
        => page is null ? [] : Descendants(page).OfType<Element>().Where(element => !Refuses(element))
            .SelectMany(element => element is IView { Handler.PlatformView: UIKit.UIView view } ? Tables(view) : []).SelectMany(table => table.VisibleCells);

    /// <summary>A cell's label texts, top to bottom of its view tree, separated by spaces.</summary>
    private static string CellText(UIKit.UIView cell)
        => string.Join(' ', Labels(cell).Select(label => label.Text).Where(text => !string.IsNullOrEmpty(text))).ReplaceLineEndings(" ");

    private static IEnumerable<UIKit.UILabel> Labels(UIKit.UIView view)
        => view.Subviews.SelectMany(subview => subview is UIKit.UILabel label ? [label] : Labels(subview));

    private static string? ShownText(object element) => element switch
    {
        Entry { IsPassword: true, Text.Length: > 0 } entry => new string('*', entry.Text.Length),
        IText { Text.Length: > 0 } withText => withText.Text,
        Page { Title.Length: > 0 } titled => titled.Title,
        InputView { Placeholder.Length: > 0 } input => input.Placeholder,
        Picker { Title.Length: > 0 } picker => picker.Title,
        MenuBarItem { Text.Length: > 0 } bar => bar.Text,
        BindableObject bindable => SemanticProperties.GetDescription(bindable),
        _ => null,
    };

    private static bool Same(string answer, string? option) => string.Equals(answer.Trim(), option, StringComparison.OrdinalIgnoreCase);

    internal static void Print(string text)
    {
        Console.Out.WriteLine(text);
        Console.Out.Flush();
    }
}
