/*
 * Checks private static methods and the embedded XAML view of the built Remix.exe through
 * reflection. Each test builds files under its own temporary current folder, calls a method by
 * name through Call, and compares the returned value. The view test reads the XAML resource
 * straight from the loaded assembly. The constructor and Dispose switch the process's current
 * folder in and out around each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Runs the built Remix.exe's own rules by reflection. Its paths must start with a drive letter, so
/// each test works in a fresh current folder where "D:\Games" is an ordinary folder name.
/// </summary>
public class RemixTests : IDisposable
{
    /// <summary>
    /// Loaded once for the whole class from the test output folder, so every test shares the same
    /// assembly.
    /// </summary>
    private static readonly Assembly Program = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Remix.exe"));
    private const string Manifest = @".egstore\837A9E9041E2C4D69C9478B0E9B4E681.manifest";
    /// <summary>
    /// Saved before the constructor changes folders, so Dispose can return to it.
    /// </summary>
    private readonly string home = Directory.GetCurrentDirectory();
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own empty folder.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("remix").FullName;

    public RemixTests()
    {
        Directory.SetCurrentDirectory(work);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(home);
        // Folder is restored first so the process is not sitting inside the tree being deleted.
        Directory.Delete(work, true);
    }

    private static object Call(string name, string path)
    {
        // Looks up type Remix and a non-public static method with one string argument. A wrong
        // name gives null here and throws before Invoke.
        return Program.GetType("Remix").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { path });
    }

    /// <summary>
    /// Makes the whole layout that IsArchive checks, with the same Path.Combine calls as the code.
    /// </summary>
    private static void Layout(string root)
    {
        string paks = Path.Combine(root, @"FortniteGame\Content\Paks");
        Directory.CreateDirectory(paks);
        foreach (string file in new[] { @"FortniteGame\Binaries\Win64\FortniteLauncher.exe",
            @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe", Manifest })
            File.WriteAllText(Path.Combine(root, file), "");
        // One .pak and one .ucas file, since the rejection test shows removing the .ucas fails the
        // layout.
        File.WriteAllText(Path.Combine(paks, "a.pak"), "");
        File.WriteAllText(Path.Combine(paks, "a.ucas"), "");
    }

    [Fact]
    public void FindLinksTheFolderItsGameSubfolderOrTheChildOfThePickedFolder()
    {
        string games = @"D:\Games", root = Path.Combine(games, "Remix"), game = Path.Combine(root, "FortniteGame");
        Layout(root);
        Directory.CreateDirectory(game);
        // The root itself, its FortniteGame child and its parent all resolve to the same root.
        Assert.Equal(root, Call("Find", root));
        Assert.Equal(root, Call("Find", game));
        Assert.Equal(root, Call("Find", games));
    }

    [Fact]
    public void FindRejectsALayoutMissingAPartOrAPathWithoutDriveLetter()
    {
        Layout("Remix");
        // A full path without a drive letter yields "" even though every part exists.
        Assert.Equal("", Call("Find", Path.GetFullPath("Remix")));

        string root = @"D:\Remix";
        Layout(root);
        File.Delete(Path.Combine(root, Manifest));
        Assert.Equal("", Call("Find", root));

        // Rebuilding on the same root restores the manifest, so only the missing .ucas differs.
        Layout(root);
        File.Delete(Path.Combine(root, @"FortniteGame\Content\Paks", "a.ucas"));
        Assert.Equal("", Call("Find", root));
    }

    [Fact]
    public void TotalSumsNestedFilesAndSkipsSymbolicLinks()
    {
        Directory.CreateDirectory(Path.Combine("size", "sub", "deeper"));
        Directory.CreateDirectory("outside");
        File.WriteAllBytes(Path.Combine("size", "a"), new byte[3]);
        File.WriteAllBytes(Path.Combine("size", "sub", "deeper", "b"), new byte[5]);
        File.WriteAllBytes(Path.Combine("outside", "c"), new byte[100]);
        Directory.CreateSymbolicLink(Path.Combine("size", "sub", "folder"), Path.GetFullPath("outside"));
        File.CreateSymbolicLink(Path.Combine("size", "file"), Path.GetFullPath(Path.Combine("outside", "c")));
        // 3 + 5 = 8; the 100-byte file, reachable through both links, must not be counted.
        Assert.Equal(8L, Call("Total", Path.GetFullPath("size")));
    }

    [Fact]
    public void ViewHoldsEachNamedElementAsTheTypeTheCodeCastsTo()
    {
        XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation", x = "http://schemas.microsoft.com/winfx/2006/xaml";
        XDocument view;
        using (Stream xaml = Program.GetManifestResourceStream("Remix.xaml")) view = XDocument.Load(xaml);
        Assert.Equal(wpf + "Window", view.Root.Name);
        // ToDictionary throws on a repeated x:Name, and the lookup below throws if a name is
        // absent.
        var named = view.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name);
        var types = new Dictionary<string, string> { ["Surface"] = "Grid", ["Disc"] = "Canvas", ["Motion"] = "CheckBox" };
        foreach (string n in new[] { "Play", "Library", "Donate", "Primary", "Second", "Choose", "Browse", "Forget", "Website" })
            types[n] = "Button";
        foreach (string n in new[] { "Kicker", "Headline", "Summary", "Status", "Caption", "Location", "Foot" })
            types[n] = "TextBlock";
        foreach (var pair in types)
            Assert.Equal(wpf + pair.Value, named[pair.Key]);
    }
}
