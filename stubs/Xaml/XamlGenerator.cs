// Stand-in for MAUI's XAML compiler: a Roslyn incremental source generator. For every *.xaml AdditionalFile
// with x:Class it gives the code-behind what the real compiler gives it: the partial class (with the root
// element's type as base), a field per x:Name (none inside a DataTemplate/ControlTemplate) and
// InitializeComponent(), which creates the named elements, wires the event attributes whose handlers the
// class declares, gives the named elements their {Binding} attributes, adds a Shell's ShellContent items,
// and (for an Application root) puts the keyed resources into Resources.
// It does not lay out, and creates no unnamed element. It reports no errors: a file it cannot read
// becomes a generated comment.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace QuadeTec.XamlStandIn
{
    [Generator(LanguageNames.CSharp)]
    public sealed class XamlGenerator : IIncrementalGenerator
    {
        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider
                .Where(f => f.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Select((f, ct) => new XamlFile(f.Path, f.GetText(ct)?.ToString()))
                .Collect();
            context.RegisterSourceOutput(files.Combine(context.CompilationProvider), (spc, pair) =>
            {
                foreach (var output in XamlEmitter.Generate(pair.Left, pair.Right))
                    spc.AddSource(output.Key, SourceText.From(output.Value, Encoding.UTF8));
            });
        }
    }

    public sealed class XamlFile : IEquatable<XamlFile>
    {
        public XamlFile(string path, string text) { Path = path; Text = text; }
        public string Path { get; }
        public string Text { get; }
        public bool Equals(XamlFile other) => other != null && other.Path == Path && other.Text == Text;
        public override bool Equals(object obj) => Equals(obj as XamlFile);
        public override int GetHashCode() => (Path ?? "").GetHashCode() ^ (Text ?? "").GetHashCode();
    }

    public static class XamlEmitter
    {
        public static readonly XNamespace MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
        public static readonly XNamespace ToolkitNs = "http://schemas.microsoft.com/dotnet/2022/maui/toolkit";
        public static readonly XNamespace X2009 = "http://schemas.microsoft.com/winfx/2009/xaml";
        public static readonly XNamespace X2006 = "http://schemas.microsoft.com/winfx/2006/xaml";

        static readonly string[] MauiNamespaces = { "Microsoft.Maui.Controls", "Microsoft.Maui.Controls.Shapes",
            "Microsoft.Maui.Controls.Compatibility", "Microsoft.Maui", "Microsoft.Maui.Graphics" };
        static readonly string[] ToolkitNamespaces = { "CommunityToolkit.Maui.Views", "CommunityToolkit.Maui.Behaviors",
            "CommunityToolkit.Maui.Converters", "CommunityToolkit.Maui.Layouts", "CommunityToolkit.Maui.Core",
            "CommunityToolkit.Maui", "CommunityToolkit.Maui.Markup", "CommunityToolkit.Maui.ImageSources" };
        static readonly Dictionary<string, string> XTypes = new Dictionary<string, string>
        {
            ["String"] = "System.String", ["Double"] = "System.Double", ["Single"] = "System.Single",
            ["Int16"] = "System.Int16", ["Int32"] = "System.Int32", ["Int64"] = "System.Int64",
            ["Boolean"] = "System.Boolean", ["Byte"] = "System.Byte", ["Char"] = "System.Char",
            ["Decimal"] = "System.Decimal", ["Object"] = "System.Object", ["TimeSpan"] = "System.TimeSpan",
            ["DateTime"] = "System.DateTime", ["Uri"] = "System.Uri",
        };

        /// <summary>A type named in XAML: its full metadata name and, where the compilation has it, its symbol.</summary>
        public sealed class TypeRef
        {
            public string FullName;
            public INamedTypeSymbol Symbol;
            public string Code => Symbol != null
                ? Symbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)
                : "global::" + FullName;
        }

        /// <summary>What one XAML file asks of the code.</summary>
        public sealed class XamlClass
        {
            public string Path, ClassName, Modifier;
            public TypeRef Root;
            public INamedTypeSymbol ClassSymbol;
            public List<(string Name, TypeRef Type, string Access, bool IsRoot)> Fields = new List<(string, TypeRef, string, bool)>();
            public List<(string Target, TypeRef Type, string Event, string Handler)> Events = new List<(string, TypeRef, string, string)>();
            public List<(string Key, string Value)> Resources = new List<(string, string)>();
            public List<string> Statements = new List<string>();
            public List<string> Notes = new List<string>();
        }

        public static IEnumerable<KeyValuePair<string, string>> Generate(ImmutableArray<XamlFile> files, Compilation compilation)
        {
            var seen = new HashSet<string>();
            var hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Where two files name the same x:Class, the one whose code-behind (X.xaml.cs) is compiled wins.
            var compiled = new HashSet<string>(compilation.SyntaxTrees.Select(t => t.FilePath), StringComparer.OrdinalIgnoreCase);
            foreach (var file in files.OrderBy(f => compiled.Contains(f.Path + ".cs") ? 0 : 1).ThenBy(f => f.Path, StringComparer.Ordinal))
            {
                string code;
                string hintBase;
                try
                {
                    var cls = Analyze(file, files, compilation);
                    if (cls == null) continue; // no x:Class: nothing to generate
                    if (!seen.Add(cls.ClassName))
                    {
                        hintBase = "duplicate_" + cls.ClassName;
                        code = Header(file.Path) + "// skipped: x:Class " + cls.ClassName + " is generated from another file already\n";
                    }
                    else
                    {
                        hintBase = cls.ClassName;
                        code = Emit(cls);
                    }
                }
                catch (Exception e)
                {
                    hintBase = "skipped_" + System.IO.Path.GetFileNameWithoutExtension(file.Path);
                    code = Header(file.Path) + "// skipped: " + OneLine(e.Message) + "\n";
                }
                var hint = Sanitize(hintBase);
                for (int i = 2; !hints.Add(hint); i++) hint = Sanitize(hintBase) + "_" + i;
                yield return new KeyValuePair<string, string>(hint + ".xaml.g.cs", code);
            }
        }

        static string Header(string path) =>
            "// <auto-generated/>\n// Stand-in for MAUI's XAML compiler (stubs/Xaml), from " + System.IO.Path.GetFileName(path) + "\n";

        static string OneLine(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");

        static string Sanitize(string s)
        {
            var sb = new StringBuilder();
            foreach (var ch in s) sb.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' ? ch : '_');
            return sb.ToString();
        }

        static XDocument Load(string text) => XDocument.Parse((text ?? "").TrimStart('\uFEFF'), LoadOptions.None);

        static XAttribute XAttr(XElement e, string name) => e.Attribute(X2009 + name) ?? e.Attribute(X2006 + name);

        static bool IsPropertyElement(XElement e) => e.Name.LocalName.Contains(".");

        static bool InTemplate(XElement e) =>
            e.Ancestors().Any(a => a.Name.LocalName == "DataTemplate" || a.Name.LocalName == "ControlTemplate");

        /// <summary>Reads one file; null when it has no x:Class. Throws on malformed XML.</summary>
        public static XamlClass Analyze(XamlFile file, ImmutableArray<XamlFile> all, Compilation compilation)
        {
            var root = Load(file.Text).Root;
            var className = XAttr(root, "Class")?.Value.Trim();
            if (string.IsNullOrEmpty(className)) return null;
            var cls = new XamlClass
            {
                Path = file.Path,
                ClassName = className,
                Modifier = XAttr(root, "ClassModifier")?.Value.Trim(),
                Root = ResolveType(root.Name, compilation),
                ClassSymbol = Lookup(compilation, className),
            };
            if (cls.Root == null) cls.Notes.Add("root element " + root.Name + ": unknown xmlns, no base class");

            // x:Name fields (none inside templates), then the event attributes of the root and named elements.
            var names = new HashSet<string>();
            foreach (var e in root.DescendantsAndSelf())
            {
                var name = XAttr(e, "Name")?.Value.Trim();
                if (name == null || IsPropertyElement(e) || InTemplate(e)) continue;
                bool isRoot = e == root;
                var type = isRoot ? cls.Root : ResolveType(e.Name, compilation);
                if (type == null) { cls.Notes.Add("x:Name " + name + ": unknown xmlns of " + e.Name); continue; }
                if (!SyntaxFacts.IsValidIdentifier(name) || !names.Add(name)) { cls.Notes.Add("x:Name " + name + ": invalid or repeated"); continue; }
                if (cls.ClassSymbol != null && cls.ClassSymbol.GetMembers(name).Any()) { cls.Notes.Add("x:Name " + name + ": declared in the code-behind already"); continue; }
                cls.Fields.Add((name, type, Access(XAttr(e, "FieldModifier")?.Value), isRoot));
                if (!isRoot) { AddEvents(cls, e, Identifier(name), type); AddBindings(cls, e, Identifier(name), type); }
            }
            if (cls.Root != null) AddEvents(cls, root, "this", cls.Root);

            // Shell: its ShellContent items (route and page type), so the Shell can show its first page.
            foreach (var e in root.Descendants().Where(x => x.Name.LocalName == "ShellContent"))
            {
                var m = Regex.Match(e.Attribute("ContentTemplate")?.Value ?? "", @"^\{DataTemplate\s+([\w:.]+)\s*\}$");
                var page = m.Success ? ResolveTypeName(m.Groups[1].Value, e, compilation) : null;
                if (page == null) continue;
                cls.Statements.Add("Items.Add(new global::Microsoft.Maui.Controls.ShellContent { Route = " + SymbolDisplay.FormatLiteral(e.Attribute("Route")?.Value ?? "", true)
                    + ", Title = " + SymbolDisplay.FormatLiteral(e.Attribute("Title")?.Value ?? "", true) + ", ContentTemplate = new global::Microsoft.Maui.Controls.DataTemplate(typeof(" + page.Code + ")) });");
            }

            if (cls.Root != null && IsApplication(root, cls.Root))
            {
                var res = root.Elements().FirstOrDefault(e => e.Name.LocalName == root.Name.LocalName + ".Resources");
                if (res != null) CollectResources(cls, res, file, all, compilation, 0);
            }
            return cls;
        }

        static void AddEvents(XamlClass cls, XElement e, string target, TypeRef type)
        {
            if (type.Symbol == null) return;
            foreach (var a in e.Attributes())
            {
                if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None || a.Name.LocalName.Contains(".")) continue;
                var handler = a.Value.Trim();
                if (!SyntaxFacts.IsValidIdentifier(handler)) continue;
                if (FindEvent(type.Symbol, a.Name.LocalName) == null) continue;
                if (!HasHandler(cls.ClassSymbol, handler)) { cls.Notes.Add(target + "." + a.Name.LocalName + ": handler " + handler + " not found in " + cls.ClassName); continue; }
                cls.Events.Add((target, type, a.Name.LocalName, handler));
            }
        }

        // A named element joins the page (Parent = this, so it takes the page's BindingContext) and keeps its {Binding} attributes.
        static void AddBindings(XamlClass cls, XElement e, string target, TypeRef type)
        {
            if (type.Symbol == null) return;
            cls.Statements.Add(target + ".Parent = this;");
            foreach (var a in e.Attributes())
            {
                if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None || a.Name.LocalName.Contains(".")) continue;
                var refMatch = Regex.Match(a.Value.Trim(), @"^\{Binding\s+Source=\{x:Reference\s+(\w+)\}\s*,\s*Path=([\w.]+)\s*\}$");
                var refField = refMatch.Success ? FindBindable(type.Symbol, a.Name.LocalName) : null;
                if (refField != null)
                {
                    cls.Statements.Add(target + ".SetBinding(" + refField.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + "." + refField.Name
                        + ", new global::Microsoft.Maui.Controls.Binding(" + SymbolDisplay.FormatLiteral(refMatch.Groups[2].Value, true) + ", source: " + Identifier(refMatch.Groups[1].Value) + "));");
                    continue;
                }
                var m = Regex.Match(a.Value.Trim(), @"^\{Binding\s*(?:Path=)?([\w.]*)\s*(?:,(.*))?\}$");
                if (!m.Success) continue;
                var field = FindBindable(type.Symbol, a.Name.LocalName);
                if (field == null) continue;
                var mode = Regex.Match(m.Groups[2].Value, @"Mode\s*=\s*(\w+)");
                var nullValue = Regex.Match(m.Groups[2].Value, @"TargetNullValue\s*=\s*'?([^',}]*)'?");
                cls.Statements.Add(target + ".SetBinding(" + field.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + "." + field.Name
                    + ", new global::Microsoft.Maui.Controls.Binding(" + SymbolDisplay.FormatLiteral(m.Groups[1].Value == "" ? "." : m.Groups[1].Value, true)
                    + (mode.Success ? ", global::Microsoft.Maui.Controls.BindingMode." + mode.Groups[1].Value : "") + ")"
                    + (nullValue.Success ? " { TargetNullValue = " + SymbolDisplay.FormatLiteral(nullValue.Groups[1].Value, true) + " }" : "") + ");");
            }
        }

        static IFieldSymbol FindBindable(INamedTypeSymbol type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var field = t.GetMembers(name + "Property").OfType<IFieldSymbol>().FirstOrDefault(f => f.IsStatic);
                if (field != null) return field;
            }
            return null;
        }

        public static IEventSymbol FindEvent(INamedTypeSymbol type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var ev = t.GetMembers(name).OfType<IEventSymbol>().FirstOrDefault();
                if (ev != null) return ev;
            }
            return null;
        }

        static bool HasHandler(INamedTypeSymbol cls, string name)
        {
            for (var t = cls; t != null; t = t.BaseType)
                if (t.GetMembers(name).OfType<IMethodSymbol>().Any(m => t.Equals(cls, SymbolEqualityComparer.Default) || m.DeclaredAccessibility != Accessibility.Private))
                    return true;
            return false;
        }

        static bool IsApplication(XElement root, TypeRef type)
        {
            if (root.Name.LocalName == "Application") return true;
            for (var t = type.Symbol; t != null; t = t.BaseType)
                if (t.ToDisplayString() == "Microsoft.Maui.Controls.Application") return true;
            return false;
        }

        static string Access(string modifier)
        {
            switch ((modifier ?? "").Trim().ToLowerInvariant())
            {
                case "public": return "public";
                case "internal": case "notpublic": case "assembly": return "internal";
                case "protected": case "family": return "protected";
                case "protected internal": case "famorassem": return "protected internal";
                case "private protected": case "famandassem": return "private protected";
                default: return "private";
            }
        }

        static string Identifier(string name) =>
            SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None ? "@" + name : name;

        public static INamedTypeSymbol Lookup(Compilation c, string metadataName)
        {
            if (c == null) return null;
            return c.GetTypeByMetadataName(metadataName) ?? c.GetTypesByMetadataName(metadataName).FirstOrDefault();
        }

        /// <summary>The CLR namespaces an xmlns stands for, in lookup order; null for an unknown xmlns.</summary>
        public static string[] Namespaces(XNamespace ns)
        {
            if (ns == MauiNs) return MauiNamespaces;
            if (ns == ToolkitNs) return ToolkitNamespaces;
            var s = ns.NamespaceName.Trim();
            foreach (var prefix in new[] { "clr-namespace:", "using:" })
                if (s.StartsWith(prefix, StringComparison.Ordinal))
                {
                    var clr = s.Substring(prefix.Length);
                    int semi = clr.IndexOf(';');
                    return new[] { (semi >= 0 ? clr.Substring(0, semi) : clr).Trim() };
                }
            return null;
        }

        public static TypeRef ResolveType(XName name, Compilation c)
        {
            if (name.Namespace == X2009 || name.Namespace == X2006)
            {
                if (!XTypes.TryGetValue(name.LocalName, out var sys)) return null;
                return new TypeRef { FullName = sys, Symbol = Lookup(c, sys) };
            }
            var spaces = Namespaces(name.Namespace);
            if (spaces == null || spaces.Length == 0) return null;
            foreach (var ns in spaces)
            {
                var full = ns.Length == 0 ? name.LocalName : ns + "." + name.LocalName;
                var sym = Lookup(c, full);
                if (sym != null) return new TypeRef { FullName = full, Symbol = sym };
            }
            return new TypeRef { FullName = spaces[0].Length == 0 ? name.LocalName : spaces[0] + "." + name.LocalName };
        }

        /// <summary>A type written in an attribute ("Label", "mct:Popup", "{x:Type Label}") resolved against the element's xmlns.</summary>
        static TypeRef ResolveTypeName(string text, XElement context, Compilation c)
        {
            text = (text ?? "").Trim();
            if (text.StartsWith("{", StringComparison.Ordinal))
            {
                text = text.Trim('{', '}').Trim();
                int sp = text.IndexOf(' ');
                if (sp < 0) return null;
                text = text.Substring(sp + 1).Trim();
                if (text.StartsWith("TypeName=", StringComparison.Ordinal)) text = text.Substring(9).Trim();
            }
            if (text.Length == 0) return null;
            int colon = text.IndexOf(':');
            var ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(text.Substring(0, colon));
            if (ns == null) return null;
            return ResolveType(ns + (colon < 0 ? text : text.Substring(colon + 1)), c);
        }

        static void CollectResources(XamlClass cls, XElement container, XamlFile file, ImmutableArray<XamlFile> all, Compilation c, int depth)
        {
            if (depth > 8) return;
            foreach (var e in container.Elements())
            {
                var local = e.Name.LocalName;
                if (local == "ResourceDictionary" && XAttr(e, "Key") == null)
                {
                    var source = e.Attribute("Source")?.Value;
                    if (!string.IsNullOrWhiteSpace(source))
                    {
                        var merged = FindFile(file, source, all);
                        if (merged == null) cls.Notes.Add("ResourceDictionary Source=" + source + ": file not found");
                        else CollectResources(cls, Load(merged.Text).Root, merged, all, c, depth + 1);
                    }
                    CollectResources(cls, e, file, all, c, depth + 1);
                    continue;
                }
                if (local == "ResourceDictionary.MergedDictionaries") { CollectResources(cls, e, file, all, c, depth + 1); continue; }
                var key = XAttr(e, "Key")?.Value;
                if (key == null || IsPropertyElement(e)) continue;
                var value = ResourceValue(e, c);
                if (value == null) cls.Notes.Add("resource " + key + " (" + e.Name.LocalName + "): not created");
                else cls.Resources.Add((key, value));
            }
        }

        static XamlFile FindFile(XamlFile from, string source, ImmutableArray<XamlFile> all)
        {
            string Norm(string p)
            {
                var parts = new List<string>();
                foreach (var part in p.Replace('\\', '/').Split('/'))
                {
                    if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                    else if (part != "." && part.Length > 0) parts.Add(part);
                }
                return "/" + string.Join("/", parts);
            }
            var rel = Norm(source.Split(';')[0]);
            var dir = Norm(from.Path);
            dir = dir.Substring(0, dir.LastIndexOf('/'));
            var exact = Norm(dir + rel);
            return all.FirstOrDefault(f => string.Equals(Norm(f.Path), exact, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(f => Norm(f.Path).EndsWith(rel, StringComparison.OrdinalIgnoreCase));
        }

        static string ResourceValue(XElement e, Compilation c)
        {
            var text = e.Value;
            var t = text.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (e.Name.Namespace == X2009 || e.Name.Namespace == X2006)
            {
                switch (e.Name.LocalName)
                {
                    case "String": return SymbolDisplay.FormatLiteral(text, true);
                    case "Double": return double.TryParse(t, NumberStyles.Float, inv, out var d) && !double.IsNaN(d) && !double.IsInfinity(d) ? d.ToString("R", inv) + "d" : null;
                    case "Single": return float.TryParse(t, NumberStyles.Float, inv, out var f) && !float.IsNaN(f) && !float.IsInfinity(f) ? f.ToString("R", inv) + "f" : null;
                    case "Decimal": return decimal.TryParse(t, NumberStyles.Float, inv, out var m) ? m.ToString(inv) + "m" : null;
                    case "Int32": return int.TryParse(t, NumberStyles.Integer, inv, out var i) ? i.ToString(inv) : null;
                    case "Int64": return long.TryParse(t, NumberStyles.Integer, inv, out var l) ? l.ToString(inv) + "L" : null;
                    case "Int16": return short.TryParse(t, NumberStyles.Integer, inv, out var s) ? "(short)" + s.ToString(inv) : null;
                    case "Byte": return byte.TryParse(t, NumberStyles.Integer, inv, out var b) ? "(byte)" + b.ToString(inv) : null;
                    case "Boolean": return bool.TryParse(t, out var bo) ? (bo ? "true" : "false") : null;
                    case "Char": return t.Length == 1 ? SymbolDisplay.FormatLiteral(t[0], true) : null;
                    default: return null;
                }
            }
            if (e.Name.Namespace == MauiNs && e.Name.LocalName == "Color") return ColorValue(t, c);
            if (e.Name.Namespace == MauiNs && e.Name.LocalName == "Style")
            {
                var target = ResolveTypeName(e.Attribute("TargetType")?.Value, e, c);
                return target == null ? null : "new global::Microsoft.Maui.Controls.Style(typeof(" + target.Code + "))";
            }
            var type = ResolveType(e.Name, c);
            return type?.Symbol != null && Constructible(type.Symbol) ? "new " + type.Code + "()" : null;
        }

        /// <summary>True unless the compilation knows the type and it cannot be made with new T().</summary>
        static bool Constructible(INamedTypeSymbol sym) =>
            sym == null || (!sym.IsAbstract && !sym.IsStatic && sym.TypeKind == TypeKind.Class && !sym.IsGenericType
                && sym.InstanceConstructors.Any(k => k.Parameters.Length == 0 && k.DeclaredAccessibility == Accessibility.Public));

        static string ColorValue(string text, Compilation c)
        {
            if (text.Length == 0) return null;
            if (text.StartsWith("#", StringComparison.Ordinal))
                return "global::Microsoft.Maui.Graphics.Color.FromArgb(" + SymbolDisplay.FormatLiteral(text, true) + ")";
            var colors = Lookup(c, "Microsoft.Maui.Graphics.Colors");
            if (colors == null)
                return SyntaxFacts.IsValidIdentifier(text) ? "global::Microsoft.Maui.Graphics.Colors." + char.ToUpperInvariant(text[0]) + text.Substring(1) : null;
            var member = colors.GetMembers().FirstOrDefault(m => m.IsStatic && string.Equals(m.Name, text, StringComparison.OrdinalIgnoreCase));
            if (member != null) return "global::Microsoft.Maui.Graphics.Colors." + member.Name;
            return "global::Microsoft.Maui.Graphics.Color.Parse(" + SymbolDisplay.FormatLiteral(text, true) + ")";
        }

        public static string Emit(XamlClass cls)
        {
            var sb = new StringBuilder();
            sb.Append(Header(cls.Path));
            sb.Append("#nullable disable\n#pragma warning disable\n\n");
            int dot = cls.ClassName.LastIndexOf('.');
            var ns = dot < 0 ? null : cls.ClassName.Substring(0, dot);
            var name = cls.ClassName.Substring(dot + 1);
            var indent = ns == null ? "" : "    ";
            if (ns != null) sb.Append("namespace ").Append(ns).Append("\n{\n");
            foreach (var note in cls.Notes) sb.Append(indent).Append("// note: ").Append(OneLine(note)).Append('\n');
            var modifier = cls.ClassSymbol != null ? "" : (string.IsNullOrEmpty(cls.Modifier) ? "public " : Access(cls.Modifier) + " ");
            sb.Append(indent).Append(modifier).Append("partial class ").Append(name);
            if (cls.Root != null) sb.Append(" : ").Append(cls.Root.Code);
            sb.Append('\n').Append(indent).Append("{\n");
            foreach (var f in cls.Fields)
                sb.Append(indent).Append("    ").Append(f.Access).Append(' ').Append(f.Type.Code).Append(' ').Append(Identifier(f.Name)).Append(";\n");
            if (cls.Fields.Count > 0) sb.Append('\n');
            var hasOwn = cls.ClassSymbol != null && cls.ClassSymbol.GetMembers("InitializeComponent").OfType<IMethodSymbol>().Any(m => m.Parameters.Length == 0);
            if (hasOwn) sb.Append(indent).Append("    // InitializeComponent() is declared in the code-behind already\n");
            else
            {
                sb.Append(indent).Append("    private void InitializeComponent()\n").Append(indent).Append("    {\n");
                var body = indent + "        ";
                foreach (var r in cls.Resources)
                    sb.Append(body).Append("Resources[").Append(SymbolDisplay.FormatLiteral(r.Key, true)).Append("] = ").Append(r.Value).Append(";\n");
                foreach (var f in cls.Fields)
                {
                    if (!f.IsRoot && !Constructible(f.Type.Symbol))
                    {
                        sb.Append(body).Append("// ").Append(Identifier(f.Name)).Append(": ").Append(f.Type.Code).Append(" has no public parameterless constructor\n");
                        continue;
                    }
                    sb.Append(body).Append(Identifier(f.Name)).Append(" = ");
                    sb.Append(f.IsRoot ? "this" : "new " + f.Type.Code + "()").Append(";\n");
                }
                foreach (var ev in cls.Events)
                    sb.Append(body).Append(ev.Target).Append('.').Append(ev.Event).Append(" += ").Append(ev.Handler).Append(";\n");
                foreach (var st in cls.Statements)
                    sb.Append(body).Append(st).Append('\n');
                sb.Append(indent).Append("    }\n");
            }
            sb.Append(indent).Append("}\n");
            if (ns != null) sb.Append("}\n");
            return sb.ToString();
        }
    }
}
