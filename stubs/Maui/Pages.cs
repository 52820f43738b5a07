// Stand-in for MAUI's Application, pages and Shell navigation: pages come from DI, query parameters are applied, nothing is shown.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui.Controls
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class QueryPropertyAttribute(string name, string queryId) : Attribute
    {
        public string Name { get; } = name;
        public string QueryId { get; } = queryId;
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page));
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        /// <summary> Appearing: the page's entries get their platform views (as when the page is rendered) </summary>
        internal void SendAppearing()
        {
            OnAppearing();
            // Handlers are attached only to entries here, when the page appears, rather than to
            // views as MAUI renders them.
            foreach (var oEntry in DescendantsStandIn().OfType<Entry>().Where(x => x.Handler == null))
                Microsoft.Maui.Handlers.EntryHandler.Connect(oEntry);
        }
        internal void SendDisappearing() => OnDisappearing();
    }

    public class ContentPage : Page
    {
        View FContent;
        public View Content { get => FContent; set { FContent = value; if (value != null) value.Parent = this; } }
    }

    public static class Routing
    {
        internal static readonly Dictionary<string, Type> Routes = new();
        public static void RegisterRoute(string route, Type type) => Routes[route] = type;
    }

    public class ShellContent : BaseShellItem
    {
        public DataTemplate ContentTemplate { get; set; }
        public string Route { get; set; }
    }

    public class BaseShellItem : Element { public string Title { get; set; } }

    public class Shell : Page
    {
        readonly List<Page> FStack = new();

        public static Shell Current => Application.Current?.MainPage as Shell;
        public IList<ShellContent> Items { get; } = new List<ShellContent>();
        public Page CurrentPage => FStack.Count > 0 ? FStack[^1] : null;

        public static void SetNavBarIsVisible(BindableObject obj, bool value) { }

        static Page CreatePage(Type AType) =>
            (Page)ActivatorUtilities.GetServiceOrCreateInstance(MauiApplication.Current?.Services ?? new ServiceCollection().BuildServiceProvider(), AType);

        /// <summary> Shows the first ShellContent's page (the app's start) </summary>
        internal void ShowRoot()
        {
            var oContent = Items.First();
            Type oType = Routing.Routes.TryGetValue(oContent.Route ?? "", out var t) ? t : oContent.ContentTemplate.Type;
            Push(CreatePage(oType));
        }

        void Push(Page APage)
        {
            var oOld = CurrentPage;
            FStack.Add(APage);
            oOld?.SendDisappearing();
            Console.WriteLine($"[shell] -> {APage.GetType().Name}");
            APage.SendAppearing();
        }

        public Task GoToAsync(string state) => GoToAsync(state, true, null);
        public Task GoToAsync(string state, bool animate) => GoToAsync(state, animate, null);
        public Task GoToAsync(string state, IDictionary<string, object> parameters) => GoToAsync(state, true, parameters);

        public Task GoToAsync(string state, bool animate, IDictionary<string, object> parameters)
        {
            if (state == "..")
            {
                if (FStack.Count < 2) return Task.CompletedTask;
                var oOld = CurrentPage;
                FStack.RemoveAt(FStack.Count - 1);
                oOld.SendDisappearing();
                ApplyQuery(CurrentPage, parameters);
                Console.WriteLine($"[shell] <- {CurrentPage.GetType().Name}");
                CurrentPage.SendAppearing();
                return Task.CompletedTask;
            }
            string sRoute = state.TrimStart('/');
            // Only names registered through Routing.RegisterRoute are looked up, with leading
            // slashes dropped; Shell item routes and relative or query-string routes are not
            // matched as in MAUI.
            if (!Routing.Routes.TryGetValue(sRoute, out Type oType))
                throw new ArgumentException($"unable to figure out route for: {state}");
            var oPage = CreatePage(oType);
            ApplyQuery(oPage, parameters);
            Push(oPage);
            // Navigation finishes before the task is returned, and animate is ignored.
            return Task.CompletedTask;
        }

        static void ApplyQuery(Page APage, IDictionary<string, object> AParameters)
        {
            if (AParameters == null) return;
            foreach (object oTarget in new[] { APage, APage.BindingContext }.Where(x => x != null).Distinct())
                foreach (var oAttr in oTarget.GetType().GetCustomAttributes<QueryPropertyAttribute>(true))
                    if (AParameters.TryGetValue(oAttr.QueryId, out object oValue))
                        oTarget.GetType().GetProperty(oAttr.Name)?.SetValue(oTarget, oValue);
        }

        /// <summary> The hardware back button: the page may handle it, else the stack is popped </summary>
        internal void BackButtonStandIn()
        {
            if (CurrentPage?.SendBackButtonPressed() == true) return;
            // Goes back without awaiting; with one page left the app quits, instead of Android
            // closing the activity.
            if (FStack.Count > 1) GoToAsync("..");
            else Application.Current?.Quit();
        }
    }

    public class Application : Element, IApplication
    {
        Page FMainPage;
        public static Application Current { get; private set; }
        public static event Action QuitStandIn;

        public Application() { Current = this; }
        public ResourceDictionary Resources { get; set; } = new();

        public Page MainPage
        {
            get => FMainPage;
            set { FMainPage = value; if (value != null) value.Parent = this; }
        }

        protected virtual void CleanUp() { }

        public void Quit()
        {
            Console.WriteLine("[app] quit");
            CleanUp();
            QuitStandIn?.Invoke();
        }
    }
}

namespace Microsoft.Maui
{
    public interface IApplication { }
}
