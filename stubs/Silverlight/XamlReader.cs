// Stand-in for the Silverlight runtime: a small XAML loader for the XAML the project ships.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    /// <summary>
    /// Elements by class name from the presentation namespace and clr-namespace ones, attributes as
    /// properties, attached Owner.Property attributes through Owner.SetProperty, x:Name, x:Key,
    /// property elements and the content property.
    /// </summary>
    public static class XamlReader
    {
        static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static object Load(string xaml) { return Create(XElement.Parse(xaml), new Dictionary<string, object>()); }

        internal static object Build(string xaml, Dictionary<string, object> names) { return Create(XElement.Parse(xaml), names); }

        internal static void Apply(object target, string xaml) { Fill(target, XElement.Parse(xaml), new Dictionary<string, object>()); }

        static object Create(XElement e, Dictionary<string, object> names)
        {
            Type type = Resolve(e.Name);
            if (type == typeof(ControlTemplate)) return new ControlTemplate { xaml = e.Elements().Single().ToString() };
            object o = Activator.CreateInstance(type);
            Fill(o, e, names);
            return o;
        }

        static void Fill(object o, XElement e, Dictionary<string, object> names)
        {
            Type type = o.GetType();
            if (o is Storyboard) ((Storyboard)o).names = names;
            foreach (XAttribute a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string local = a.Name.LocalName;
                if (a.Name.Namespace == x)
                {
                    if (local == "Name")
                    {
                        names[a.Value] = o;
                        type.GetProperty("Name")?.SetValue(o, a.Value);
                    }
                }
                else if (local.Contains('.'))
                {
                    MethodInfo set = Resolve(XName.Get(local.Split('.')[0], a.Name.NamespaceName)).GetMethod("Set" + local.Split('.')[1]);
                    set.Invoke(null, new[] { o, Convert(a.Value, set.GetParameters()[1].ParameterType) });
                }
                else
                {
                    PropertyInfo p = type.GetProperty(local);
                    p.SetValue(o, Convert(a.Value, p.PropertyType));
                }
            }
            foreach (XElement c in e.Elements())
            {
                string local = c.Name.LocalName;
                if (local.Contains('.'))
                {
                    PropertyInfo p = type.GetProperty(local.Split('.')[1]);
                    object value = p.GetValue(o);
                    foreach (XElement item in c.Elements())
                    {
                        if (value is IDictionary) ((IDictionary)value)[(string)item.Attribute(x + "Key")] = Create(item, names);
                        else if (value is IList) ((IList)value).Add(Create(item, names));
                        else p.SetValue(o, Create(item, names));
                    }
                }
                else
                {
                    PropertyInfo p = type.GetProperty(type.GetCustomAttribute<ContentPropertyAttribute>().Name);
                    object value = p.GetValue(o);
                    if (value is IList && p.SetMethod == null) ((IList)value).Add(Create(c, names));
                    else p.SetValue(o, Create(c, names));
                }
            }
        }

        static Type Resolve(XName name)
        {
            string ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                string assembly = parts.Length > 1 ? parts[1].Substring("assembly=".Length) : null;
                return AppDomain.CurrentDomain.GetAssemblies().Where(asm => assembly == null || asm.GetName().Name == assembly)
                    .Select(asm => asm.GetType(parts[0] + "." + name.LocalName)).First(t => t != null);
            }
            return typeof(XamlReader).Assembly.GetTypes().First(t => t.IsPublic && t.Name == name.LocalName && t.Namespace.StartsWith("System.Windows"));
        }

        /// <summary>
        /// Only enums, Thickness and IConvertible types are converted. Markup extensions such as
        /// {StaticResource ...} and values like brushes, which Silverlight's loader handles, are
        /// passed on as plain strings or fail.
        /// </summary>
        static object Convert(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type == typeof(Thickness))
            {
                double[] v = value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return v.Length == 1 ? new Thickness(v[0]) : new Thickness(v[0], v[1], v[2], v[3]);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
