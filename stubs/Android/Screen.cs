// Stand-in for the device's display and touch screen: prints the top page as text, numbered, with
// the pending alerts, action sheets and prompts, and acts on commands that name those numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using SignaturePad.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class Screen
    {
        public static readonly Size Size = new Size(800, 1280);

        public static Screen Current { get; set; }

        /// <summary>Print the screen on the console whenever it changes.</summary>
        public static bool Echo { get; set; }

        readonly Application application;
        readonly List<object> dialogs = new List<object>();
        readonly List<(object Element, object Item)> items = new List<(object, object)>();
        Page laidOutPage, lastTopPage;
        string lastOutput;

        public Screen(Application application)
        {
            this.application = application;
            // Alerts, action sheets and prompts are only queued here, and their tasks stay open
            // until Answer resolves them; on a device, Xamarin.Forms opens a native dialog as soon
            // as the page sends the message.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => dialogs.Add(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => dialogs.Add(args));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => dialogs.Add(args));
            Refresh();
        }

        public Page TopPage
        {
            get
            {
                var page = application.MainPage?.Navigation.ModalStack.LastOrDefault() ?? application.MainPage;
                return page is NavigationPage navigationPage ? navigationPage.CurrentPage : page;
            }
        }

        /// <summary>Lays out a new main page, enables what the platform would, sends Appearing to
        /// a page that came on top and prints the screen when it changed.</summary>
        public void Refresh()
        {
            if (Current != this || application.MainPage == null)
                return;
            foreach (var page in new[] { application.MainPage }.Concat(application.MainPage.Navigation.ModalStack))
                Enable(page);
            if (laidOutPage != application.MainPage)
            {
                laidOutPage = application.MainPage;
                // Only the main page is laid out, at the fixed 800x1280 size, and only when it
                // changes; modal pages are not laid out here, whereas on a device the platform
                // lays out every page and lays it out again when the window size changes.
                laidOutPage.Layout(new Rectangle(Point.Zero, Size));
            }
            if (lastTopPage != TopPage)
            {
                lastTopPage = TopPage;
                // Only the page that comes on top gets Appearing; the page it covers gets no
                // Disappearing here, unlike the Android platform.
                lastTopPage?.SendAppearing();
            }
            var output = Render();
            if (Echo && output != lastOutput)
                Console.WriteLine(output);
            lastOutput = output;
        }

        static void Enable(Element element)
        {
            if (element is VisualElement visualElement && !visualElement.IsPlatformEnabled)
                visualElement.IsPlatformEnabled = true;
            foreach (var child in ((IElementController)element).LogicalChildren)
                Enable(child);
        }

        public string Render()
        {
            items.Clear();
            var text = new StringBuilder("=== " + TopPage?.Title + " ===\n");
            if (TopPage != null)
                Render(TopPage, text);
            foreach (var dialog in dialogs)
            {
                switch (dialog)
                {
                    case AlertArguments alert:
                        text.Append($"! {alert.Title}: {alert.Message} [{alert.Accept}] [{alert.Cancel}]\n");
                        break;
                    case ActionSheetArguments sheet:
                        text.Append($"! {sheet.Title}: " + string.Join(" ", sheet.Buttons.Append(sheet.Cancel).Where(b => b != null).Select(b => "[" + b + "]")) + "\n");
                        break;
                    case PromptArguments prompt:
                        text.Append($"! {prompt.Title}: {prompt.Message} ({prompt.Placeholder}) [{prompt.Accept}] [{prompt.Cancel}]\n");
                        break;
                }
            }
            return text.ToString();
        }

        void Render(Element element, StringBuilder text)
        {
            if (element is VisualElement visualElement && !visualElement.IsVisible)
                return;
            string line = null;
            switch (element)
            {
                case Label label:
                    line = label.Text;
                    break;
                case Entry entry:
                    line = $"Eingabe ({entry.Placeholder}): " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text);
                    break;
                case Button button:
                    line = $"[{button.Text}]" + (button.IsEnabled ? "" : " (deaktiviert)");
                    break;
                case Switch toggle:
                    line = "Schalter: " + (toggle.IsToggled ? "an" : "aus");
                    break;
                case Image image:
                    line = $"Bild: {(image.Source as FileImageSource)?.File} {image.WidthRequest:0}x{image.HeightRequest:0}";
                    break;
                case SignaturePadView pad:
                    line = $"Unterschriftenfeld {pad.WidthRequest:0}x{pad.HeightRequest:0}";
                    break;
                case ListView list:
                    foreach (var item in (list.ItemsSource ?? new object[0]).Cast<object>())
                        AddLine(text, list, item, "> " + item);
                    return;
            }
            if (line != null)
                AddLine(text, element, null, line);
            foreach (var child in ((IElementController)element).LogicalChildren)
                Render(child, text);
        }

        void AddLine(StringBuilder text, object element, object item, string line)
        {
            items.Add((element, item));
            text.Append($"{items.Count,2}. {line}\n");
        }

        (object Element, object Item) Item(int number)
        {
            Render();
            if (number < 1 || number > items.Count)
                throw new ArgumentException("Kein Element " + number);
            return items[number - 1];
        }

        public void Tap(int number)
        {
            var (element, item) = Item(number);
            switch (element)
            {
                case ListView list:
                    list.SelectedItem = item;
                    break;
                case Button button:
                    if (button.IsEnabled)
                        ((IButtonController)button).SendClicked();
                    break;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case View view:
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                        tap.SendTapped(view);
                    break;
            }
        }

        public void Type(int number, string text) => ((Entry)Item(number).Element).Text = text;

        public void Toggle(int number) => Tap(number);

        /// <summary>One stroke across the middle of the signature pad.</summary>
        public void Sign(int number)
        {
            var pad = (SignaturePadView)Item(number).Element;
            double width = pad.WidthRequest, height = pad.HeightRequest;
            pad.AddStroke(Enumerable.Range(0, 41).Select(i => new Point(width * (0.25 + i / 80.0), height * (0.5 + 0.3 * Math.Sin(i / 4.0)))));
        }

        /// <summary>Answers the oldest pending dialog: with one of its buttons, or with the text
        /// typed into a prompt.</summary>
        public void Answer(string answer)
        {
            if (dialogs.Count == 0)
                throw new InvalidOperationException("Keine Abfrage offen");
            var dialog = dialogs[0];
            dialogs.RemoveAt(0);
            switch (dialog)
            {
                case AlertArguments alert:
                    // Any answer other than the exact Accept text gives false, even text that
                    // matches no button; a device offers only the two buttons.
                    alert.SetResult(answer == alert.Accept);
                    break;
                case ActionSheetArguments sheet:
                    // The typed text becomes the result as it stands, even if no button has that
                    // text; on a device, only a button's text or the cancel text can come back.
                    sheet.SetResult(answer);
                    break;
                case PromptArguments prompt:
                    prompt.SetResult(answer == prompt.Cancel ? null : answer);
                    break;
            }
        }

        /// <summary>The hardware back button: the page first, then its navigation, then the
        /// modal; on the first page the app goes to the background.</summary>
        public void Back()
        {
            var top = application.MainPage.Navigation.ModalStack.LastOrDefault() ?? application.MainPage;
            if (top.SendBackButtonPressed())
                return;
            if (application.MainPage.Navigation.ModalStack.Count > 0)
                application.MainPage.Navigation.PopModalAsync();
            else
                global::Xamarin.Essentials.Platform.CurrentActivity.MoveTaskToBack(true);
        }

        public void Link(string uri) => global::Xamarin.Essentials.Platform.CurrentActivity.PerformNewIntent(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri)));

        /// <summary>Runs one command line: tap N, type N TEXT, toggle N, sign N, answer TEXT,
        /// back, link URI, show, quit.</summary>
        public void Execute(string commandLine)
        {
            var parts = commandLine.Trim().Split(new[] { ' ' }, 2);
            var argument = parts.Length > 1 ? parts[1] : "";
            int Number() => int.Parse(argument.Split(' ')[0]);
            try
            {
                switch (parts[0])
                {
                    case "tap": Tap(Number()); break;
                    case "type": Type(Number(), argument.Contains(' ') ? argument.Substring(argument.IndexOf(' ') + 1) : ""); break;
                    case "toggle": Toggle(Number()); break;
                    case "sign": Sign(Number()); break;
                    case "answer": Answer(argument); break;
                    case "back": Back(); break;
                    case "link": Link(argument); break;
                    case "show": Console.WriteLine(Render()); break;
                    case "quit": MainLoop.Current.Quit(); break;
                    default: Console.WriteLine("Befehle: tap N, type N TEXT, toggle N, sign N, answer TEXT, back, link URI, show, quit"); break;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is InvalidCastException || ex is InvalidOperationException)
            {
                Console.WriteLine("[Bildschirm] " + ex.Message);
            }
        }
    }
}
