// Stand-in for MAUI's bindable objects: a property store with plain one- and two-way bindings to the BindingContext.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// Bindable values live in a per-object dictionary. SetBinding and BindingContext changes pull
    /// values along a dotted path of public properties. SetValue writes back to the source for
    /// two-way bindings, and FPushing stops that write-back while a pull is in progress.
    /// </summary>
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        public string PropertyName { get; private init; }
        public Type ReturnType { get; private init; }
        public Type DeclaringType { get; private init; }
        public object DefaultValue { get; private init; }
        public BindingMode DefaultBindingMode { get; private init; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay) =>
            new() { PropertyName = propertyName, ReturnType = returnType, DeclaringType = declaringType, DefaultBindingMode = defaultBindingMode,
                    DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null) };
        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay) =>
            Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
        public object TargetNullValue { get; set; }
    }

    public class Binding : BindingBase
    {
        public Binding() { }
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source;
        }
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    public class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object> FValues = new();
        readonly Dictionary<BindableProperty, Binding> FBindings = new();
        object FContext;
        bool FContextSet;
        INotifyPropertyChanged FSubscribed;
        bool FPushing;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;

        public object BindingContext
        {
            get => FContextSet ? FContext : InheritedBindingContext;
            set { FContext = value; FContextSet = true; OnBindingContextChanged(); }
        }

        /// <summary> The context an element takes from its parent </summary>
        protected virtual object InheritedBindingContext => null;

        public object GetValue(BindableProperty AProperty) => FValues.TryGetValue(AProperty, out object o) ? o : AProperty.DefaultValue;

        /// <summary>
        /// This stub raises PropertyChanged but never PropertyChanging, while MAUI raises
        /// PropertyChanging before the value changes.
        /// </summary>
        public void SetValue(BindableProperty AProperty, object AValue)
        {
            object oOld = GetValue(AProperty);
            FValues[AProperty] = AValue;
            if (Equals(oOld, AValue)) return;
            OnPropertyChanged(AProperty.PropertyName);
            if (!FPushing && FBindings.TryGetValue(AProperty, out Binding oBinding) && IsToSource(AProperty, oBinding))
                WriteSource(oBinding, AValue);
        }

        public void SetBinding(BindableProperty AProperty, BindingBase ABinding)
        {
            // Any BindingBase that is not a Binding becomes a binding to the context itself,
            // whereas MAUI applies the binding it was given.
            FBindings[AProperty] = ABinding as Binding ?? new Binding(".");
            Subscribe();
            Pull(AProperty);
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string APropertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(APropertyName));

        protected virtual void OnPropertyChanging([System.Runtime.CompilerServices.CallerMemberName] string APropertyName = null) =>
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(APropertyName));

        protected virtual void OnBindingContextChanged()
        {
            Subscribe();
            foreach (var oProperty in FBindings.Keys.ToList()) Pull(oProperty);
        }

        static bool IsToSource(BindableProperty AProperty, Binding ABinding)
        {
            var eMode = ABinding.Mode == BindingMode.Default ? AProperty.DefaultBindingMode : ABinding.Mode;
            return eMode is BindingMode.TwoWay or BindingMode.OneWayToSource;
        }

        object Source(Binding ABinding) => ABinding.Source ?? BindingContext;

        void Subscribe()
        {
            var oContext = BindingContext as INotifyPropertyChanged;
            if (ReferenceEquals(oContext, FSubscribed)) return;
            if (FSubscribed != null) FSubscribed.PropertyChanged -= Context_PropertyChanged;
            FSubscribed = oContext;
            if (FSubscribed != null && FBindings.Count > 0) FSubscribed.PropertyChanged += Context_PropertyChanged;
        }

        /// <summary>
        /// Only the BindingContext is watched, and only the first part of each path is matched.
        /// Changes on nested objects or on an explicit Source therefore refresh nothing here,
        /// unlike MAUI, which listens along the whole path. OneTime bindings are also refreshed
        /// here, where MAUI updates them only when the context changes.
        /// </summary>
        void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (var oPair in FBindings.ToList())
                if (string.IsNullOrEmpty(e.PropertyName) || oPair.Value.Path?.Split('.')[0] == e.PropertyName)
                    Pull(oPair.Key);
        }

        static PropertyInfo FindProperty(object AObject, string AName) =>
            AObject?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == AName && x.GetIndexParameters().Length == 0);

        void Pull(BindableProperty AProperty)
        {
            var oBinding = FBindings[AProperty];
            object oSource = Source(oBinding);
            if (oSource == null) return;
            var eMode = oBinding.Mode == BindingMode.Default ? AProperty.DefaultBindingMode : oBinding.Mode;
            if (eMode == BindingMode.OneWayToSource) return;
            object oValue = oSource;
            foreach (string sPart in (oBinding.Path ?? ".").Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var oInfo = FindProperty(oValue, sPart);
                if (oInfo == null) return;
                oValue = oInfo.GetValue(oValue);
                if (oValue == null) break;
            }
            if (oBinding.Converter != null) oValue = oBinding.Converter.Convert(oValue, AProperty.ReturnType, oBinding.ConverterParameter, CultureInfo.CurrentUICulture);
            if (oValue == null && oBinding.TargetNullValue != null) oValue = oBinding.TargetNullValue;
            else if (oBinding.StringFormat != null && AProperty.ReturnType == typeof(string)) oValue = string.Format(oBinding.StringFormat, oValue);
            FPushing = true;
            try { SetValue(AProperty, ChangeType(oValue, AProperty.ReturnType)); }
            finally { FPushing = false; }
        }

        void WriteSource(Binding ABinding, object AValue)
        {
            object oTarget = Source(ABinding);
            var aParts = (ABinding.Path ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (aParts.Length == 0) return;
            foreach (string sPart in aParts.SkipLast(1)) oTarget = FindProperty(oTarget, sPart)?.GetValue(oTarget);
            var oInfo = FindProperty(oTarget, aParts[^1]);
            if (oInfo?.CanWrite != true) return;
            if (ABinding.Converter != null) AValue = ABinding.Converter.ConvertBack(AValue, oInfo.PropertyType, ABinding.ConverterParameter, CultureInfo.CurrentUICulture);
            try { oInfo.SetValue(oTarget, ChangeType(AValue, oInfo.PropertyType)); }
            catch (Exception) { }
        }

        static object ChangeType(object AValue, Type AType)
        {
            if (AValue == null || AType == typeof(object) || AType.IsInstanceOfType(AValue)) return AValue;
            Type oType = Nullable.GetUnderlyingType(AType) ?? AType;
            try
            {
                if (AValue is string s && s == "" && oType != typeof(string)) return Nullable.GetUnderlyingType(AType) != null ? null : Activator.CreateInstance(oType);
                if (oType == typeof(string)) return System.Convert.ToString(AValue, CultureInfo.CurrentCulture);
                if (oType.IsEnum) return Enum.Parse(oType, AValue.ToString());
                return System.Convert.ChangeType(AValue, oType, CultureInfo.CurrentCulture);
            }
            catch (Exception) { return AType.IsValueType ? Activator.CreateInstance(AType) : null; }
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null) =>
            self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
    }
}
