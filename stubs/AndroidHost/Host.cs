// Stand-in for the Android host program. It finds the MainLauncher activity by reflection, runs its
// OnCreate on the UI loop, shows the current Forms page as text and reads typed commands:
//   show | tap <text> | type <entry> <text> | pick <picker> <item> | tab <title> | back
//   answer <alert button> | link <url> | notification <action> | focus <change> | wait <seconds> | quit
// Elements are named by their x:Name, their text, placeholder, title or image file; the page's
// toolbar items are tapped by their text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Media;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace AndroidHost
{
    /// <summary>
    /// Drives the app without a device. Start loads DalleLia.Android, finds the activity type
    /// marked MainLauncher, and calls its non-public OnCreate with a null bundle on UiLoop.Main. It
    /// also subscribes to the Forms alert and action-sheet messages, which collects them in the
    /// alerts list. Execute then runs each command through Run on the same loop, waits 200 ms and
    /// returns Show's text. Before describing the page, Show marks every element as
    /// platform-enabled and sends Appearing down the page chain, as renderers would. Both Run and
    /// Show find the page on screen through nested navigation and tabbed pages with Current.
    /// </summary>
    public class Host
    {
        readonly List<object> alerts = new List<object>();

        public static void Main()
        {
            var host = new Host();
            host.Start();
            Console.WriteLine(host.Execute("wait 2"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Console.WriteLine(host.Execute(line.Trim()));
        }

        public void Start()
        {
            Type launcher = AppDomain.CurrentDomain.GetAssemblies()
                .Concat(new[] { Assembly.Load("DalleLia.Android") })
                .SelectMany(a => a.GetTypes())
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = (Activity)Activator.CreateInstance(launcher);
            UiLoop.Main.Invoke(() =>
            {
                launcher.GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(activity, new object[] { null });
                MessagingCenter.Subscribe<Page, AlertArguments>(this, "Xamarin.SendAlert", (page, args) => alerts.Add(args));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, "Xamarin.SendActionSheet", (page, args) => alerts.Add(args));
            }).Wait();
        }

        /// <summary>Runs one command on the UI loop and returns the screen that follows it.</summary>
        public string Execute(string command)
        {
            string[] parts = command.Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1] : "";
            if (parts[0] == "wait")
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
                return Show();
            }
            string result = null;
            UiLoop.Main.Invoke(() => result = Run(parts[0], rest)).Wait();
            System.Threading.Thread.Sleep(200);
            return (result == null ? "" : result + "\n") + Show();
        }

        string Run(string verb, string rest)
        {
            Page page = Current(Application.Current.MainPage);
            switch (verb)
            {
                case "show":
                    return null;
                case "tap":
                    ToolbarItem item = page.ToolbarItems.FirstOrDefault(t => string.Equals(t.Text, rest, StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                    {
                        ((IMenuItemController)item).Activate();
                        return null;
                    }
                    Element target = Visible(page).FirstOrDefault(e => Names(e).Contains(rest, StringComparer.OrdinalIgnoreCase));
                    if (target is Button button)
                        ((IButtonController)button).SendClicked();
                    else if (target != null && Tapper(target) is (View view, TapGestureRecognizer tap))
                        tap.SendTapped(view);
                    else
                        return "nothing to tap: " + rest;
                    return null;
                case "type":
                    foreach (InputView input in Visible(page).OfType<InputView>())
                        foreach (string name in Names(input).Where(n => rest.StartsWith(n + " ", StringComparison.OrdinalIgnoreCase)))
                        {
                            input.Text = rest.Substring(name.Length + 1);
                            return null;
                        }
                    return "no entry: " + rest;
                case "pick":
                    foreach (Picker picker in Visible(page).OfType<Picker>())
                        foreach (string name in Names(picker).Where(n => rest.StartsWith(n + " ", StringComparison.OrdinalIgnoreCase)))
                        {
                            picker.SelectedIndex = picker.Items.IndexOf(rest.Substring(name.Length + 1));
                            return null;
                        }
                    return "no picker: " + rest;
                case "tab":
                    TabbedPage tabs = Tabs(Application.Current.MainPage);
                    Page tab = tabs?.Children.FirstOrDefault(c => string.Equals(c.Title, rest, StringComparison.OrdinalIgnoreCase));
                    if (tab == null)
                        return "no tab: " + rest;
                    tabs.CurrentPage = tab;
                    return null;
                case "back":
                    // With fewer than two pages on the stack this only reports it, whereas
                    // Android's back key at the root page would leave the activity.
                    if (page.Navigation.NavigationStack.Count < 2)
                        return "nothing to go back to";
                    page.Navigation.PopAsync();
                    return null;
                case "answer":
                    // Only the oldest queued alert or action sheet can be answered, and answering
                    // removes it from the list.
                    object alert = alerts.FirstOrDefault();
                    if (alert is AlertArguments a && (rest == a.Accept || rest == a.Cancel))
                        a.SetResult(rest == a.Accept);
                    else if (alert is ActionSheetArguments s && (s.Buttons.Contains(rest) || rest == s.Cancel || rest == s.Destruction))
                        s.SetResult(rest);
                    else
                        return "no alert with " + rest;
                    alerts.Remove(alert);
                    return null;
                case "link":
                    WebView web = Visible(page).OfType<WebView>().FirstOrDefault();
                    if (web == null)
                        return "no web view shown";
                    ((IWebViewController)web).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, web.Source, rest));
                    return null;
                case "notification":
                    Notification.Action action = Service.Shown?.Actions.FirstOrDefault(a => string.Equals(a.Title, rest, StringComparison.OrdinalIgnoreCase));
                    if (action == null)
                        return "no notification action: " + rest;
                    action.ActionIntent.Send();
                    return null;
                case "focus":
                    if (AudioManager.FocusListener == null)
                        return "nothing has requested audio focus";
                    if (!Enum.TryParse(rest, true, out AudioFocus change))
                        return "audio focus changes: " + string.Join(", ", Enum.GetNames<AudioFocus>());
                    AudioManager.FocusListener.OnAudioFocusChange(change);
                    return null;
                default:
                    return "commands: show, tap, type, pick, tab, back, answer, link, notification, focus, wait, quit";
            }
        }

        /// <summary>The current page as text, with any open alert.</summary>
        public string Show()
        {
            var text = new StringBuilder();
            UiLoop.Main.Invoke(() =>
            {
                // What a renderer would do: the shown elements are on screen, so pending alerts go out.
                foreach (VisualElement shown in Descendants(Application.Current).OfType<VisualElement>())
                    shown.IsPlatformEnabled = true;
                for (Page shown = Application.Current.MainPage; shown != null; shown = (shown as IPageContainer<Page>)?.CurrentPage)
                    shown.SendAppearing();
                TabbedPage tabs = Tabs(Application.Current.MainPage);
                if (tabs != null)
                    text.AppendLine("tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? "[" + c.Title + "]" : c.Title)));
                Page page = Current(Application.Current.MainPage);
                text.AppendLine("page: " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " " + page.Title));
                if (page.ToolbarItems.Count > 0)
                    text.AppendLine("toolbar: " + string.Join(" | ", page.ToolbarItems.Select(t => t.Text)));
                foreach (Element element in Visible(page))
                {
                    string line = Describe(element);
                    if (line != null)
                        text.AppendLine("  " + line);
                }
                foreach (object alert in alerts)
                    text.AppendLine(alert is AlertArguments a
                        ? "alert: " + a.Title + ": " + a.Message + (a.Accept == null ? "" : " [" + a.Accept + "]") + " [" + a.Cancel + "]"
                        : "choose: " + ((ActionSheetArguments)alert).Title + " [" + string.Join("] [", ((ActionSheetArguments)alert).Buttons) + "]");
            }).Wait();
            return text.ToString();
        }

        static string Describe(Element element)
        {
            string name = string.IsNullOrEmpty(element.StyleId) ? "" : " " + element.StyleId;
            switch (element)
            {
                case Label label:
                    return "label" + name + ": " + label.Text + Colour(label.TextColor, "text");
                case Entry entry:
                    return "entry" + name + " (" + entry.Placeholder + "): " + entry.Text + Colour(entry.BackgroundColor, "background");
                case Editor editor:
                    return "editor" + name + " (" + editor.Placeholder + "): " + editor.Text + Colour(editor.BackgroundColor, "background");
                case Picker picker:
                    return "picker" + name + " (" + picker.Title + "): " + string.Join(", ", picker.Items) + " = " + picker.SelectedItem;
                case Button button:
                    return "button" + name + ": " + button.Text;
                case Image image:
                    return "image" + name + ": " + Source(image.Source) + (Tapper(image) != null ? " (tap)" : "");
                case WebView web:
                    return "webview" + name + ": " + (web.Source is UrlWebViewSource url ? url.Url : (web.Source as HtmlWebViewSource)?.Html);
                case Layout layout when layout.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    return "tile: " + string.Join(" ", Descendants(layout).OfType<Label>().Select(l => l.Text));
                default:
                    return null;
            }
        }

        static string Colour(Color colour, string what) => colour == Color.Default ? "" : " (" + what + " " + colour.ToHex() + ")";

        static string Source(ImageSource source) => source switch
        {
            FileImageSource file => file.File,
            UriImageSource uri => uri.Uri?.ToString(),
            _ => null
        };

        static IEnumerable<string> Names(Element element)
        {
            yield return element.StyleId;
            switch (element)
            {
                case Button b: yield return b.Text; break;
                case Label l: yield return l.Text; break;
                case InputView i: yield return (i as Entry)?.Placeholder ?? (i as Editor)?.Placeholder; break;
                case Picker p: yield return p.Title; break;
                case Image i: yield return Source(i.Source); break;
            }
        }

        static (View, TapGestureRecognizer)? Tapper(Element element)
        {
            for (Element e = element; e != null && !(e is Page); e = e.Parent)
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                    return (v, tap);
            return null;
        }

        static Page Current(Page page) => page switch
        {
            NavigationPage nav => Current(nav.CurrentPage),
            TabbedPage tabs => Current(tabs.CurrentPage),
            _ => page
        };

        static TabbedPage Tabs(Page page) => page switch
        {
            NavigationPage nav => Tabs(nav.CurrentPage),
            TabbedPage tabs => tabs,
            _ => null
        };

        static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(c => new[] { c }.Concat(Descendants(c)));

        static IEnumerable<Element> Visible(Element element) =>
            ((IElementController)element).LogicalChildren
                .Where(c => !(c is VisualElement v) || v.IsVisible)
                .SelectMany(c => new[] { c }.Concat(Visible(c)));
    }
}
