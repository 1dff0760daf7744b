using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// WPF does not load here, so these read DesktopMiner.cs, AMDWindow.xaml and AMD-language.tsv as text and
// check what LoadWindow and the constructor rest on.
public class StartupTests
{
    static readonly string src = Src();
    static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
    static string Src() { string dir = AppContext.BaseDirectory; while (!File.Exists(Path.Combine(dir, "src", "DesktopMiner.cs"))) dir = Path.GetDirectoryName(dir); return Path.Combine(dir, "src"); }
    static string Code { get { return File.ReadAllText(Path.Combine(src, "DesktopMiner.cs")); } }
    static XDocument View { get { return XDocument.Load(Path.Combine(src, "AMDWindow.xaml")); } }
    static bool Chinese(string s) { return Regex.IsMatch(s, @"\p{IsCJKUnifiedIdeographs}"); }

    [Fact]
    public void EveryLookedUpIdIsAnElementOfTheCastType()
    {
        // Label(id, …) and the foreach loops over id lists reach View<T> too.
        string code = Code.Replace("Label(", "View<" + Regex.Match(Code, @"void Label\(string id.*?View<(\w+)>\(id\)").Groups[1].Value + ">(");
        var ids = Regex.Matches(code, @"View<(\w+)>\(""(\w+)""|\((\w+)\)\w+\.FindName\(""(\w+)""\)").Select(m => m.Groups[1].Success ? (type: m.Groups[1].Value, id: m.Groups[2].Value) : (type: m.Groups[3].Value, id: m.Groups[4].Value))
            .Concat(Regex.Matches(code, @"foreach \(string id in new\[\] \{(.*?)\}\) View<(\w+)>\(id").SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"(\\w+)\"").Select(i => (type: m.Groups[2].Value, id: i.Groups[1].Value)))).Distinct().ToList();
        Assert.NotEmpty(ids);
        foreach (var (type, id) in ids)
        {
            XElement e = View.Descendants().SingleOrDefault(d => (string)d.Attribute(x + "Name") == id);
            Assert.True(e != null, "no element " + id);
            string actual = e.Name.LocalName;
            // Control is the base of every input the code casts to it.
            Assert.True(actual == type || type == "Control" && new[] { "TextBox", "ComboBox", "Button", "ListBox" }.Contains(actual), id + " is " + actual + ", cast to " + type);
        }
    }

    [Fact]
    public void EveryChineseTextHasATranslationRow()
    {
        string[] rows = File.ReadAllText(Path.Combine(src, "AMD-language.tsv")).TrimEnd('\n').Split('\n');
        // LoadWindow throws on a row that is not five columns and on a duplicate key.
        Assert.All(rows, r => Assert.Equal(5, r.Split('\t').Length));
        string[] keys = rows.Select(r => r.Split('\t')[0]).ToArray();
        Assert.Equal(keys.Length, keys.Distinct().Count());
        string[] prefixes = Regex.Matches(Regex.Match(Code, @"string prefix in new\[\] \{(.*?)\}").Groups[1].Value, "\"(.*?)\"").Select(m => m.Groups[1].Value).ToArray();
        Assert.NotEmpty(prefixes);
        // The language names fill the combo as they are and are not translated.
        var literals = Regex.Matches(string.Join("\n", Code.Split('\n').Where(l => !l.Contains("LanguageNames ="))), "\"((?:[^\"\\\\]|\\\\.)*)\"").Select(m => m.Groups[1].Value);
        var attributes = View.Descendants().Attributes().Where(a => new[] { "Text", "Content", "ToolTip", "AutomationProperties.Name" }.Contains(a.Name.LocalName)).Select(a => a.Value);
        foreach (string text in literals.Concat(attributes).Where(Chinese))
            Assert.True(keys.Contains(text) || prefixes.Any(p => text.StartsWith(p) && keys.Contains(p)), "no row for " + text);
    }
}
