// Stand-in for MAUI's pages, windows, the application and modal navigation. There is no user at the
// screen: an alert with one button is written to the console; a question takes its answer from
// UserAnswers (empty: the cancel button).
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;

namespace Microsoft.Maui.Controls
{
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page?> PopModalAsync();
        Task<Page?> PopModalAsync(bool animated);
    }

    public class Page : VisualElement
    {
        public string? Title { get; set; }

        /// <summary>
        /// With no window, this stub throws on reading Navigation, whereas in MAUI a page returns a
        /// navigation proxy even before it is in a window.
        /// </summary>
        public INavigation Navigation => Window?.Navigation ?? throw new InvalidOperationException("The page is not in a window.");

        protected virtual void OnAppearing() { }

        protected virtual void OnDisappearing() { }

        internal void SendAppearing() => OnAppearing();

        internal void SendDisappearing() => OnDisappearing();

        public Task DisplayAlert(string title, string message, string cancel) => DisplayAlertAsync(title, message, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => DisplayAlertAsync(title, message, accept, cancel);

        public Task DisplayAlertAsync(string title, string message, string cancel)
        {
            UserAnswers.Show(title, message);
            return Task.CompletedTask;
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
        {
            UserAnswers.Show(title, message);
            var answer = UserAnswers.Take($"{accept} / {cancel}");
            return Task.FromResult(answer == accept);
        }
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        private View? _content;

        public View? Content
        {
            get => _content;
            set
            {
                if (ReferenceEquals(_content, value)) return;
                ReleaseChild(_content);
                _content = value;
                AdoptChild(value);
            }
        }

        internal override IEnumerable<Element> LogicalChildren => _content is null ? Array.Empty<Element>() : new Element[] { _content };
    }

    public class Window : Element
    {
        private readonly List<Page> _modalStack = new();
        private Page? _page;

        public Window(Page page)
        {
            Navigation = new WindowNavigation(this);
            Page = page;
        }

        public string? Title { get; set; }
        public INavigation Navigation { get; }

        public Page? Page
        {
            get => _page;
            set
            {
                ReleaseChild(_page);
                _page = value;
                AdoptChild(value);
            }
        }

        internal override IEnumerable<Element> LogicalChildren =>
            (_page is null ? Enumerable.Empty<Element>() : new Element[] { _page }).Concat(_modalStack);

        private sealed class WindowNavigation : INavigation
        {
            private readonly Window _window;

            public WindowNavigation(Window window) => _window = window;

            public IReadOnlyList<Page> ModalStack => _window._modalStack;

            private Page? Top => _window._modalStack.Count > 0 ? _window._modalStack[^1] : _window._page;

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            /// <summary>
            /// The animated flag is ignored and the push finishes at once, whereas in MAUI it
            /// chooses whether the modal page animates in.
            /// </summary>
            public Task PushModalAsync(Page page, bool animated)
            {
                var covered = Top;
                _window._modalStack.Add(page);
                _window.AdoptChild(page);
                covered?.SendDisappearing();
                page.SendAppearing();
                return Task.CompletedTask;
            }

            public Task<Page?> PopModalAsync() => PopModalAsync(true);

            public Task<Page?> PopModalAsync(bool animated)
            {
                if (_window._modalStack.Count == 0) return Task.FromResult<Page?>(null);
                var page = _window._modalStack[^1];
                _window._modalStack.RemoveAt(_window._modalStack.Count - 1);
                page.SendDisappearing();
                _window.ReleaseChild(page);
                Top?.SendAppearing();
                return Task.FromResult<Page?>(page);
            }
        }
    }

    public class Application : Element, IApplication
    {
        private readonly List<Window> _windows = new();

        public Application() => Current = this;

        public static Application? Current { get; set; }

        public ResourceDictionary Resources { get; set; } = new();
        public AppTheme UserAppTheme { get; set; }
        public IReadOnlyList<Window> Windows => _windows;

        internal override ResourceDictionary? LocalResources => Resources;
        internal override IEnumerable<Element> LogicalChildren => _windows;

        /// <summary>
        /// This stub has no MainPage to fall back on, so an application that does not override
        /// CreateWindow cannot open a window. MAUI builds one from MainPage when it is set.
        /// </summary>
        protected virtual Window CreateWindow(IActivationState? activationState) =>
            throw new NotImplementedException("The application creates no window.");

        internal Window OpenFirstWindow()
        {
            var window = CreateWindow(null);
            _windows.Add(window);
            window.Parent = this;
            return window;
        }

        public void CloseWindow(Window window)
        {
            if (!_windows.Remove(window)) return;
            GtkHost.Unrealize(window);
            window.Parent = null;
            GtkHost.OnWindowClosed(this);
        }
    }
}
