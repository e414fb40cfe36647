// Stand-in for the Silverlight runtime: the element tree (no renderer; the launcher prints it as text).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public override string ToString() { return Left + "," + Top + "," + Right + "," + Bottom; }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class ExceptionRoutedEventArgs : RoutedEventArgs { public Exception ErrorException { get; internal set; } }
    public class SizeChangedEventArgs : RoutedEventArgs { }
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public static class DataFormats { public const string FileDrop = "FileDrop"; }
    public interface IDataObject { object GetData(string format); }
    class DataObject : IDataObject
    {
        readonly FileInfo[] files;
        public DataObject(FileInfo[] files) { this.files = files; }
        public object GetData(string format) { return format == DataFormats.FileDrop ? files : null; }
    }
    public class DragEventArgs : RoutedEventArgs
    {
        public IDataObject Data { get; internal set; }
        public bool Handled { get; set; }
    }
    public delegate void DragEventHandler(object sender, DragEventArgs e);

    public class ResourceDictionary : Dictionary<object, object> { }

    public class DependencyObject
    {
        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public bool AllowDrop { get; set; }
        internal int? row;
        public event DragEventHandler Drop;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseButtonEventHandler MouseRightButtonDown;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;

        /// <summary>
        /// The visual argument is ignored here, and the returned transform leaves every point where
        /// it is, so a position relative to another element comes back unchanged. Silverlight gives
        /// the real offset between the two elements.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual) { return new GeneralTransform(); }

        internal virtual IEnumerable<UIElement> VisualChildren { get { return Enumerable.Empty<UIElement>(); } }
        internal virtual string ScreenText { get { return null; } }
        internal virtual void CommandClick()
        {
            MouseLeftButtonDown?.Invoke(this, new MouseButtonEventArgs());
            MouseLeftButtonUp?.Invoke(this, new MouseButtonEventArgs());
        }
        internal virtual void CommandVolume(double level) { }
        internal void RaiseDrop(DragEventArgs e) { Drop?.Invoke(this, e); }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double ActualWidth { get; internal set; }
        public double ActualHeight { get; internal set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public event SizeChangedEventHandler SizeChanged;
        internal void RaiseSizeChanged() { SizeChanged?.Invoke(this, new SizeChangedEventArgs()); }
    }
}

namespace System.Windows.Controls
{
    public class ControlTemplate
    {
        internal string xaml;
    }

    public class Control : FrameworkElement
    {
        ControlTemplate template;
        internal UIElement templateRoot;
        Dictionary<string, object> names = new Dictionary<string, object>();
        public ControlTemplate Template { get { return template; } set { template = value; templateRoot = null; } }

        public bool ApplyTemplate()
        {
            if (template == null || templateRoot != null) return false;
            names = new Dictionary<string, object>();
            templateRoot = XamlReader.Build(template.xaml, names) as UIElement;
            OnApplyTemplate();
            return true;
        }
        protected DependencyObject GetTemplateChild(string childName)
        {
            object o;
            return names.TryGetValue(childName, out o) ? o as DependencyObject : null;
        }
        public virtual void OnApplyTemplate() { }
        internal override IEnumerable<UIElement> VisualChildren { get { return templateRoot != null ? new[] { templateRoot } : base.VisualChildren; } }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public object Content { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return Content is UIElement ? new[] { (UIElement)Content } : base.VisualChildren; } }
        internal override string ScreenText { get { return Content as string; } }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public UIElement Content { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return Content != null ? new[] { Content } : base.VisualChildren; } }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return Children; } }
    }

    public class RowDefinition { }
    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public static void SetRow(FrameworkElement element, int value) { element.row = value; }
        public static int GetRow(FrameworkElement element) { return element.row ?? 0; }
    }
    public class Canvas : Panel { }
    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        internal override string ScreenText { get { return Text; } }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class Button : Primitives.ButtonBase { }

    public class CheckBox : Primitives.ButtonBase
    {
        public bool? IsChecked { get; set; } = false;
        protected override void OnClick() { IsChecked = IsChecked != true; base.OnClick(); }
        internal override string ScreenText { get { return (IsChecked == true ? "[x] " : "[ ] ") + base.ScreenText; } }
    }

    /// <summary>
    /// This class carries no AddedItems or RemovedItems, unlike Silverlight's
    /// SelectionChangedEventArgs, so a handler has to read SelectedItem from the list itself.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs { }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ListBox : Control
    {
        object selected;
        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();
        public event SelectionChangedEventHandler SelectionChanged;
        public object SelectedItem
        {
            get { return Items.Contains(selected) ? selected : null; }
            set { if (selected != value) { selected = value; SelectionChanged?.Invoke(this, new SelectionChangedEventArgs()); } }
        }
        public int SelectedIndex { get { return Items.IndexOf(SelectedItem); } set { SelectedItem = value >= 0 && value < Items.Count ? Items[value] : null; } }
        internal override IEnumerable<UIElement> VisualChildren { get { return Items.OfType<UIElement>(); } }
        internal override string ScreenText
        {
            get { return string.Concat(Items.Where(i => !(i is UIElement)).Select(i => (i == SelectedItem ? "\n  > " : "\n  - ") + i)); }
        }
    }

    public class ChildWindow : ContentControl
    {
        internal static readonly List<ChildWindow> shown = new List<ChildWindow>();
        public string Title { get; set; }
        /// <summary>
        /// Here this is a plain property and setting it does not close the window. In Silverlight,
        /// setting DialogResult on an open ChildWindow closes it; here only Close removes the
        /// window and raises Closed.
        /// </summary>
        public bool? DialogResult { get; set; }
        public event EventHandler Closed;
        public void Show() { shown.Add(this); }
        public void Close()
        {
            if (shown.Remove(this)) Closed?.Invoke(this, EventArgs.Empty);
        }
        internal override string ScreenText { get { return Title; } }
    }

    public class OpenFileDialog
    {
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        /// <summary>
        /// This value is stored but has no effect: only a single File is ever set and there is no
        /// Files property. Silverlight's OpenFileDialog returns every chosen file in Files when
        /// Multiselect is true.
        /// </summary>
        public bool Multiselect { get; set; }
        public FileInfo File { get; private set; }

        /// <summary>Prompts on the screen and takes the next input line as the chosen file; an empty line cancels.</summary>
        public bool? ShowDialog()
        {
            Launcher.Print("[OpenFileDialog] " + Filter + " ?");
            string line = Launcher.NextInputLine();
            if (string.IsNullOrWhiteSpace(line)) return false;
            File = new FileInfo(line.Trim());
            return true;
        }
    }

    public class NotifyEventArgs : EventArgs { public string Value { get; internal set; } }

    public class WebBrowser : FrameworkElement
    {
        public event EventHandler<NotifyEventArgs> ScriptNotify;
        public event Navigation.LoadCompletedEventHandler LoadCompleted;
        /// <summary>
        /// The html is neither loaded nor shown; the only effect is that LoadCompleted is queued on
        /// the dispatcher with a null Uri.
        /// </summary>
        public void NavigateToString(string html) { Loaded(null); }
        public void Navigate(Uri uri) { Loaded(uri); }
        void Loaded(Uri uri) { Dispatcher.BeginInvoke(() => LoadCompleted?.Invoke(this, new Navigation.NavigationEventArgs { Uri = uri })); }
        /// <summary>
        /// No script runs here: the call is printed and null is returned, whatever the page holds.
        /// Silverlight calls the named function in the hosted page and returns its result.
        /// </summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            Launcher.Print("[browser] " + scriptName + "(" + string.Join(", ", args) + ")");
            return null;
        }
        internal void RaiseScriptNotify(string value) { ScriptNotify?.Invoke(this, new NotifyEventArgs { Value = value }); }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        protected virtual void OnClick() { Click?.Invoke(this, new RoutedEventArgs()); }
        internal override void CommandClick() { OnClick(); }
    }

    public class Popup : FrameworkElement
    {
        internal static readonly List<Popup> open = new List<Popup>();
        public UIElement Child { get; set; }
        public bool IsOpen
        {
            get { return open.Contains(this); }
            set { open.Remove(this); if (value) open.Add(this); }
        }
        internal override IEnumerable<UIElement> VisualChildren { get { return Child != null ? new[] { Child } : base.VisualChildren; } }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { public Uri Uri { get; internal set; } }
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace System.Windows.Input
{
    [Flags] public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4, Windows = 8 }
    public static class Keyboard { public static ModifierKeys Modifiers { get; internal set; } }
    public class MouseEventArgs : RoutedEventArgs { }
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public class MouseButtonEventArgs : MouseEventArgs { public bool Handled { get; set; } }
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}
