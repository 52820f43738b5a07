// Stand-in for MAUI Controls: plain property holders with bindable properties; nothing is laid out or rendered.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui
{
    /// <summary>
    /// Plain property holders for the MAUI control classes: bindable properties go through
    /// BindableObject, and parents pass their binding context down through Parent. Nothing is
    /// measured, laid out or rendered.
    /// </summary>
    public struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public enum TextAlignment { Start, Center, End, Justify }
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public interface IView { }
    public interface IEntry : IView { }
    public interface IButton : IView { }
    public readonly struct Font { }
}

namespace Microsoft.Maui.Controls
{
    public enum StackOrientation { Vertical, Horizontal }
    public enum SelectionMode { None, Single, Multiple }
    public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
    public enum ClearButtonVisibility { Never, WhileEditing }
    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum GridUnitType { Absolute, Star, Auto }
    public enum LayoutAlignment { Start, Center, End, Fill }

    public readonly struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }
        public static LayoutOptions Start => new(LayoutAlignment.Start, false);
        public static LayoutOptions Center => new(LayoutAlignment.Center, false);
        public static LayoutOptions End => new(LayoutAlignment.End, false);
        public static LayoutOptions Fill => new(LayoutAlignment.Fill, false);
        public static LayoutOptions FillAndExpand => new(LayoutAlignment.Fill, true);
    }

    public readonly struct GridLength
    {
        public GridLength(double value, GridUnitType type = GridUnitType.Absolute) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto => new(1, GridUnitType.Auto);
        public static GridLength Star => new(1, GridUnitType.Star);
    }

    public class RowDefinition { public RowDefinition() { } public RowDefinition(GridLength height) { Height = height; } public GridLength Height { get; set; } }
    public class ColumnDefinition { public ColumnDefinition() { } public ColumnDefinition(GridLength width) { Width = width; } public GridLength Width { get; set; } }

    public class Keyboard
    {
        readonly string FName;
        Keyboard(string AName) { FName = AName; }
        public static Keyboard Default { get; } = new("Default");
        public static Keyboard Numeric { get; } = new("Numeric");
        public static Keyboard Text { get; } = new("Text");
        public override string ToString() => FName;
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public VisualElement VisualElement { get; }
        public bool IsFocused { get; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class ToggledEventArgs : EventArgs { public ToggledEventArgs(bool value) { Value = value; } public bool Value { get; } }
    /// <summary>
    /// The group argument is dropped, while MAUI's ItemTappedEventArgs keeps it as Group.
    /// </summary>
    public class ItemTappedEventArgs : EventArgs { public ItemTappedEventArgs(object group, object item, int itemIndex) { Item = item; ItemIndex = itemIndex; } public object Item { get; } public int ItemIndex { get; } }

    public class Element : BindableObject
    {
        public static readonly BindableProperty AutomationIdProperty = BindableProperty.Create(nameof(AutomationId), typeof(string), typeof(Element));
        Element FParent;
        internal readonly List<Element> LogicalChildrenStandIn = new();

        public Guid Id { get; } = Guid.NewGuid();
        public string AutomationId { get => (string)GetValue(AutomationIdProperty); set => SetValue(AutomationIdProperty, value); }

        public Element Parent
        {
            get => FParent;
            set
            {
                FParent?.LogicalChildrenStandIn.Remove(this);
                FParent = value;
                FParent?.LogicalChildrenStandIn.Add(this);
                OnBindingContextChanged();
            }
        }

        /// <summary> This element and every element below it </summary>
        internal IEnumerable<Element> DescendantsStandIn() => LogicalChildrenStandIn.SelectMany(x => x.DescendantsStandIn()).Prepend(this);

        protected override object InheritedBindingContext => Parent?.BindingContext;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var oChild in LogicalChildrenStandIn.ToList()) oChild.OnBindingContextChanged();
        }

        public IViewHandler Handler
        {
            get => FHandler;
            set { FHandler = value; HandlerChanged?.Invoke(this, EventArgs.Empty); }
        }
        IViewHandler FHandler;
        public event EventHandler HandlerChanged;
    }

    public interface IViewHandler { object PlatformView { get; } }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement));
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement));

        /// <summary> The element that has the focus on the device </summary>
        public static VisualElement FocusedStandIn { get; internal set; }

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        /// <summary>
        /// Setting a Style here applies none of its setters, unlike MAUI.
        /// </summary>
        public Style Style { get; set; }
        public ResourceDictionary Resources { get; set; } = new();
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double MinimumWidthRequest { get; set; } = -1;
        public double MinimumHeightRequest { get; set; } = -1;
        public IList<Behavior> Behaviors { get; } = new List<Behavior>();
        public bool IsFocused => FocusedStandIn == this;

        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;

        /// <summary>
        /// Focus is one static field shared by all elements and needs no platform view, so Focus
        /// always reports success; in MAUI it can return false when the element cannot take focus.
        /// </summary>
        public bool Focus()
        {
            if (FocusedStandIn == this) return true;
            FocusedStandIn?.Unfocus();
            FocusedStandIn = this;
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        public void Unfocus()
        {
            if (FocusedStandIn != this) return;
            FocusedStandIn = null;
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }
    }

    public class View : VisualElement, IView
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View));
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
    }

    public class Behavior : BindableObject { }
    public interface IGestureRecognizer { }

    public class TapGestureRecognizer : BindableObject, IGestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer));
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get; set; }
    }

    /// <summary> Children are kept as a list; setting their parent gives them the layout's binding context </summary>
    public class Layout : View
    {
        public Thickness Padding { get; set; }
        public IList<IView> Children { get; }
        public Layout() { Children = new ChildList(this); }
        public void Add(IView child) => Children.Add(child);

        sealed class ChildList(Layout AOwner) : Collection<IView>
        {
            /// <summary>
            /// Only insertion sets Parent; removing or replacing a child leaves its Parent and
            /// binding context as they were, while MAUI detaches removed children.
            /// </summary>
            protected override void InsertItem(int index, IView item) { base.InsertItem(index, item); if (item is Element e) e.Parent = AOwner; }
        }
    }

    public class Grid : Layout
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid));
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid));
        public List<RowDefinition> RowDefinitions { get; set; } = new();
        public List<ColumnDefinition> ColumnDefinitions { get; set; } = new();
        public double RowSpacing { get; set; }
        public double ColumnSpacing { get; set; }
        public void Add(IView view, int column = 0, int row = 0) { Children.Add(view); if (view is BindableObject b) { SetColumn(b, column); SetRow(b, row); } }
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        /// <summary>
        /// The span is ignored in this stub; MAUI stores it in the attached ColumnSpan property.
        /// </summary>
        public static void SetColumnSpan(BindableObject bindable, int value) { }
    }

    public class StackBase : Layout { public double Spacing { get; set; } }
    public class StackLayout : StackBase { public StackOrientation Orientation { get; set; } }
    public class VerticalStackLayout : StackBase { }
    public class HorizontalStackLayout : StackBase { }

    public class ContentView : View
    {
        View FContent;
        /// <summary>
        /// The previous content keeps this view as its Parent, unlike MAUI, which detaches it.
        /// </summary>
        public View Content { get => FContent; set { FContent = value; if (value != null) value.Parent = this; } }
    }

    public class Border : ContentView { }
    public class Frame : ContentView { }
    public class ScrollView : ContentView { }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get; set; }
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Thickness Padding { get; set; }
        public LineBreakMode LineBreakMode { get; set; }
        public int MaxLines { get; set; } = -1;
        public TextAlignment VerticalTextAlignment { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
    }

    public class BoxView : View { public Color Color { get; set; } }
    public class ActivityIndicator : View
    {
        public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(ActivityIndicator));
        public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
    }

    public class ImageSource { }
    public class FontImageSource : ImageSource
    {
        public string Glyph { get; set; }
        public string FontFamily { get; set; }
        public double Size { get; set; }
        public Color Color { get; set; }
    }
    public class Image : View { public ImageSource Source { get; set; } }

    public class Button : View
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Button));
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get; set; }
        public ImageSource ImageSource { get; set; }
        public ButtonContentLayout ContentLayout { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; }
        public Thickness Padding { get; set; }

        public class ButtonContentLayout
        {
            public enum ImagePosition { Left, Top, Right, Bottom }
            public ButtonContentLayout(ImagePosition position, double spacing) { Position = position; Spacing = spacing; }
            public ImagePosition Position { get; }
            public double Spacing { get; }
        }
    }

    public class RadioButton : View
    {
        public object Content { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Checking a button here does not uncheck the others in its group, and
        /// RadioButtonGroup.SelectedValue is not kept in step; MAUI does both.
        /// </summary>
        public bool IsChecked { get; set; }
        public string GroupName { get; set; }
    }

    public static class RadioButtonGroup
    {
        public static readonly BindableProperty GroupNameProperty = BindableProperty.CreateAttached("GroupName", typeof(string), typeof(RadioButtonGroup));
        public static readonly BindableProperty SelectedValueProperty = BindableProperty.CreateAttached("SelectedValue", typeof(object), typeof(RadioButtonGroup), null, BindingMode.TwoWay);
        public static void SetGroupName(BindableObject b, string value) => b.SetValue(GroupNameProperty, value);
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay);
        public bool IsToggled
        {
            get => (bool)GetValue(IsToggledProperty);
            // Toggled fires only through this setter, so a value set by a binding or by SetValue
            // raises no Toggled event; MAUI raises it from the property's change callback.
            set { bool bOld = IsToggled; SetValue(IsToggledProperty, value); if (bOld != value) Toggled?.Invoke(this, new ToggledEventArgs(value)); }
        }
        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputView), null, BindingMode.TwoWay);
        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(InputView));
        public string Text
        {
            get => (string)GetValue(TextProperty);
            // As with Switch, TextChanged fires only through this setter and not when a binding
            // updates TextProperty, unlike MAUI.
            set { string sOld = Text; SetValue(TextProperty, value); if (sOld != value) TextChanged?.Invoke(this, new TextChangedEventArgs(sOld, value)); }
        }
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
        public int MaxLength { get; set; } = int.MaxValue;
        public string Placeholder { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class Entry : InputView, IEntry
    {
        public static readonly BindableProperty ReturnCommandProperty = BindableProperty.Create(nameof(ReturnCommand), typeof(ICommand), typeof(Entry));
        public new static readonly BindableProperty TextProperty = InputView.TextProperty;
        public ICommand ReturnCommand { get => (ICommand)GetValue(ReturnCommandProperty); set => SetValue(ReturnCommandProperty, value); }
        public object ReturnCommandParameter { get; set; }
        public int CursorPosition { get; set; }
        public int SelectionLength { get; set; }
        public bool IsPassword { get; set; }
        public ClearButtonVisibility ClearButtonVisibility { get; set; }

        /// <summary> What the Enter key of the soft keyboard does </summary>
        public void SendCompleted()
        {
            // Only the return command runs here; MAUI's SendCompleted also raises the Completed
            // event, which this stub lacks.
            if (ReturnCommand?.CanExecute(ReturnCommandParameter) == true) ReturnCommand.Execute(ReturnCommandParameter);
        }
    }

    public class Picker : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(Picker));
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay);
        public string Title { get; set; }
        public IList ItemsSource { get => (IList)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        /// <summary>
        /// SelectedIndex is stored as given, not clamped to the range of ItemsSource as MAUI does.
        /// </summary>
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public TextAlignment HorizontalTextAlignment { get; set; }
    }

    public class ItemsView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView));
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get; set; }
    }

    public class CollectionView : ItemsView
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CollectionView), null, BindingMode.TwoWay);
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public SelectionMode SelectionMode { get; set; }
        public ItemSizingStrategy ItemSizingStrategy { get; set; }
    }

    public class ListView : ItemsView
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.TwoWay);
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        /// <summary>
        /// Does nothing in this stub; MAUI scrolls the list to the item.
        /// </summary>
        public void ScrollTo(object item, ScrollToPosition position, bool animated) { }
    }

    public class SwipeItems : List<Element> { }
    public class SwipeView : ContentView
    {
        public SwipeItems LeftItems { get; set; } = new();
        public double Threshold { get; set; }
    }

    public class Cell : Element { }
    public class ViewCell : Cell { public View View { get; set; } }

    public class DataTemplate
    {
        readonly Func<object> FCreate;
        public DataTemplate() { }
        public DataTemplate(Type type) { Type = type; FCreate = () => Activator.CreateInstance(type); }
        internal Type Type { get; }
        public DataTemplate(Func<object> loadTemplate) { FCreate = loadTemplate; }
        public object CreateContent() => FCreate?.Invoke();
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
        public DataTemplate SelectTemplate(object item, BindableObject container) => OnSelectTemplate(item, container);
    }

    public class Setter { public BindableProperty Property { get; set; } public object Value { get; set; } }

    public class Style
    {
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; }
        public Style BasedOn { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
        public void Add(Style implicitStyle) => this[implicitStyle.TargetType.FullName] = implicitStyle;
    }
}

namespace Microsoft.Maui.Controls.Xaml
{
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class)]
    public class XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) : Attribute { }
}
