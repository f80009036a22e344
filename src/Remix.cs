/*
 * Drives one WPF window loaded from an embedded XAML resource, where the user links an extracted
 * game folder, checks its size, and starts its launcher after a SHA-256 check. Shared fields
 * (folder, tab, busy, usage, test) hold all state, and Render rebuilds every label and visibility
 * from them, so each handler that changes state calls Render afterwards. Paths are checked by
 * Local, HasGame and IsArchive, each building on the one before, and Find applies them to a picked
 * path, its parent or its subfolders. The linked path is kept in a text file under local app data,
 * and a flag file there stores the reduced-motion choice. A --test argument renders each screen to
 * PNG files instead of starting the message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using FolderDialog = System.Windows.Forms.FolderBrowserDialog;
using FolderResult = System.Windows.Forms.DialogResult;

internal class Remix
{
    private const string Url = "https://launcher.example/";
    private static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectRemix");
    private static string Config = Path.Combine(Home, "library.txt");
    private Window win;
    private int tab;
    /// <summary>
    /// Set only by --test; suppresses dialogs and the real launch, and shows a fixed label instead
    /// of the folder path.
    /// </summary>
    private bool test;
    /// <summary>
    /// True while SizeCheck's background scan runs; blocks a second scan and changes the button
    /// label.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Footer override; empty means Render shows the default footer.
    /// </summary>
    private string usage = "";
    private string folder = "";
    private static Brush Paint(string hex)
    {
        return (Brush)new BrushConverter().ConvertFromString(hex);
    }

    private Button FindButton(string n)
    {
        return (Button)win.FindName(n);
    }

    private void Text(string n, string s)
    {
        ((TextBlock)win.FindName(n)).Text = s;
    }

    /// <summary>
    /// Every click goes through this wrapper, so an exception becomes a message box instead of
    /// ending the app; this is how Primary's hash mismatch reaches the user.
    /// </summary>
    private void Bind(string n, Action action)
    {
        FindButton(n).Click += (sender, args) =>
        {
            try { action(); }
            catch (Exception error) { MessageBox.Show(win, error.Message, "Project Remix"); }
        };
    }

    /// <summary>
    /// Accepts only drive-letter paths that exist, such as "D:\Games\Remix"; UNC and relative paths
    /// fail the character checks.
    /// </summary>
    private static bool Local(string p)
    {
        return !string.IsNullOrEmpty(p) && p.Length >= 3 && char.IsLetter(p[0])
            && p[1] == ':' && p[2] == '\\' && Directory.Exists(p);
    }

    private static bool HasGame(string p)
    {
        return Local(p) && File.Exists(Path.Combine(p, @"FortniteGame\Binaries\Win64\FortniteLauncher.exe"))
            && File.Exists(Path.Combine(p, @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe"))
            && Directory.Exists(Path.Combine(p, @"FortniteGame\Content\Paks"));
    }

    /// <summary>
    /// Needs HasGame's layout plus at least one .pak file, one .ucas file and a specific manifest;
    /// any IO error counts as not an archive.
    /// </summary>
    private static bool IsArchive(string p)
    {
        if (!HasGame(p)) return false;
        try
        {
            string paks = Path.Combine(p, @"FortniteGame\Content\Paks");
            return Directory.EnumerateFiles(paks, "*.pak").Any()
                && Directory.EnumerateFiles(paks, "*.ucas").Any()
                && File.Exists(Path.Combine(p, @".egstore\837A9E9041E2C4D69C9478B0E9B4E681.manifest"));
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns the archive root for a chosen path, or "" when nothing matches. It tries the path
    /// itself, then its parent when the game subfolder was picked, then the first 100 subfolders,
    /// so picking "D:\Games" finds "D:\Games\Remix" if that child qualifies.
    /// </summary>
    private static string Find(string p)
    {
        if (!Local(p)) return "";
        if (IsArchive(p)) return p;
        try
        {
            if (String.Equals(Path.GetFileName(p), "FortniteGame", StringComparison.OrdinalIgnoreCase)
                && IsArchive(Path.GetDirectoryName(p)))
                return Path.GetDirectoryName(p);
            return Directory.EnumerateDirectories(p).Take(100).FirstOrDefault(IsArchive) ?? "";
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Writes the file before updating the field, so a failed write keeps the old link in memory.
    /// Passing "" unlinks, and clearing usage drops a size measured for the old folder.
    /// </summary>
    private void Save(string p)
    {
        Directory.CreateDirectory(Home);
        File.WriteAllText(Config, p);
        folder = p;
        usage = "";
        Render();
    }

    private void Choose()
    {
        using (FolderDialog dialog = new FolderDialog())
        {
            dialog.Description = "Select your extracted Remix 32.11 folder";
            dialog.ShowNewFolderButton = false;
            // Opens the dialog at the current link while it still exists.
            if (Local(folder)) dialog.SelectedPath = folder;
            if (dialog.ShowDialog() != FolderResult.OK) return;

            string found = Find(dialog.SelectedPath);
            if (found == "")
            {
                MessageBox.Show(win, "Could not find the matching Remix 32.11 build. " +
                    "Choose the extracted folder containing FortniteGame and .egstore. No files were changed.",
                    "Locate Remix");
                return;
            }
            Save(found);
        }
    }

    /// <summary>
    /// Rerenders, then fades the surface in from 0.78 opacity over 175 ms, but only when the motion
    /// box is ticked.
    /// </summary>
    private void Go(int i)
    {
        tab = i;
        Render();
        var motion = (CheckBox)win.FindName("Motion");
        if (motion.IsChecked ?? false)
            ((Grid)win.FindName("Surface")).BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.78, 1, TimeSpan.FromMilliseconds(175)));
    }

    private void Render()
    {
        // Checked again on every render, so a folder that is moved or deleted while the app is
        // open falls back to the unlinked state.
        bool ok = IsArchive(folder);
        string[] tabs = { "Play", "Library", "Donate" };
        for (int i = 0; i < tabs.Length; i++)
        {
            Button item = FindButton(tabs[i]);
            item.Background = i == tab ? Paint("#FFE127") : Brushes.Transparent;
            item.Foreground = i == tab ? Paint("#071025") : Brushes.White;
        }

        // Tabs 0, 1 and 2 are Play, Library and Donate; tab 2 hides the folder controls.
        bool soon = tab == 2;
        Text("Kicker", soon ? "PROJECT REMIX   /   COMMUNITY" : tab == 1 ? "PROJECT REMIX   /   LIBRARY" : "PROJECT REMIX   /   32.11");
        Text("Headline", soon ? "DONATE" : tab == 1 ? "CHAPTER 5 REMIX" : "PLAY REMIX");
        Text("Summary", soon ? "Donations are closed. The launcher is free to use."
            : ok ? "Open the local 32.11 launcher. Epic may require a newer build. Archived matches are unavailable."
            : "Choose your extracted Remix 32.11 folder to continue.");
        FindButton("Primary").Content = soon ? "Back to Play" : ok ? "Play Remix" : "Locate Remix";
        // Mirrors the Second handler in Run: Library on the Play tab, otherwise a size check when
        // linked or a folder dialog when not.
        FindButton("Second").Content = tab == 0 ? "My library" : ok ? busy ? "Checking..." : "Check size" : "Locate Remix";
        FindButton("Second").Visibility = soon ? Visibility.Collapsed : Visibility.Visible;
        Text("Status", soon ? "COMING LATER" : ok ? "ARCHIVE DETECTED    /    32.11" : "ARCHIVE NOT LINKED");
        Text("Caption", soon ? "No payments enabled" : "Project Remix   /   Chapter 5 Remix");
        Text("Location", soon ? "You can still use Play and Library."
            : ok ? (test ? "Local archive    /    32.11-CL-38202817" : folder)
            : "Select your existing 32.11 folder. No extra copy is made.");
        FindButton("Browse").Visibility = ok && !soon ? Visibility.Visible : Visibility.Collapsed;
        FindButton("Choose").Content = ok ? "Change folder" : "Locate Remix";
        FindButton("Choose").Visibility = soon ? Visibility.Collapsed : Visibility.Visible;
        FindButton("Forget").Visibility = !soon && folder != "" ? Visibility.Visible : Visibility.Collapsed;
        Text("Foot", soon ? "Project Remix    /    Independent fan project"
            : ok ? (usage == "" ? "Linked in place    /    No duplicate install" : usage)
            : "Your folders stay on this PC.");
    }

    /// <summary>
    /// Sums file lengths recursively. Reparse points such as junctions are skipped, so linked
    /// folders and loops are not counted. An unreadable subfolder throws, and SizeCheck reports
    /// that.
    /// </summary>
    private static long Total(string p)
    {
        long bytes = 0;
        foreach (var item in new DirectoryInfo(p).EnumerateFileSystemInfos())
        {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            bytes += item is FileInfo ? ((FileInfo)item).Length : Total(item.FullName);
        }
        return bytes;
    }

    private async void SizeCheck()
    {
        // Captured before the await; the root == folder checks discard a result for a folder that
        // was changed or forgotten during the scan.
        string root = folder;
        if (busy) return;
        busy = true; Render();
        try
        {
            long bytes = await Task.Run(() => Total(root));
            // Divides by 2^30, so 53,687,091,200 bytes shows as "50.0 GiB".
            if (root == folder) usage = String.Format("Folder size: {0:N1} GiB    /    Linked in place", bytes / 1073741824.0);
        }
        catch (Exception) { if (root == folder) usage = "Could not read all files in this folder."; }
        finally { busy = false; Render(); }
    }

    private void Browse()
    {
        // A stale link only refreshes the screen instead of opening Explorer.
        if (!Local(folder)) { Render(); return; }
        Process.Start("explorer.exe", "\"" + Path.GetFullPath(folder) + "\"");
    }

    private void Primary()
    {
        if (tab == 2) { Go(0); return; }
        if (!IsArchive(folder))
        {
            // In test mode a missing archive does nothing, so the snapshots run without dialogs.
            if (!test) Choose();
            return;
        }

        string exe = Path.GetFullPath(Path.Combine(folder, @"FortniteGame\Binaries\Win64\FortniteLauncher.exe"));
        // No is the default button, so pressing Enter cancels the launch.
        if (!test && MessageBox.Show(win, "Open this archived launcher?\n\n" + exe +
            "\n\nOther files in this third-party archive are unverified. Epic may reject this version.",
            "Project Remix", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        using (FileStream file = File.OpenRead(exe))
        using (SHA256 sha = SHA256.Create())
        {
            // The whole file is hashed and compared as uppercase hex without dashes; on any
            // difference it throws, Bind shows the message, and nothing starts.
            if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != "C4EC3474C27C8D22487CD421F461CC90CBF4C64C82CF8A9DAC6A218E796377E7")
                throw new IOException("Launcher mismatch. Launch canceled.");
            // The working directory is the executable's folder, so paths relative to it resolve
            // there.
            var info = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
            if (test) { Console.WriteLine(tab + " " + info.FileName); return; }
            // Disposing the Process object releases only the handle; the started program keeps
            // running.
            using (Process.Start(info)) { usage = "Launch requested    /    32.11"; Render(); }
        }
    }

    /// <summary>
    /// Replaces the transform each time, which stops any running spin, then starts an endless
    /// 22-second rotation only when motion is enabled.
    /// </summary>
    private void Motion()
    {
        var disc = (Canvas)win.FindName("Disc");
        var spin = new RotateTransform();
        disc.RenderTransform = spin;
        if (((CheckBox)win.FindName("Motion")).IsChecked ?? false)
            spin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(22)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Lays the surface out at a fixed 1000x630 without showing the window and writes it to
    /// name.png in the current directory.
    /// </summary>
    private void Shot(string name)
    {
        var surface = (Grid)win.FindName("Surface");
        surface.Measure(new Size(1000, 630));
        surface.Arrange(new Rect(0, 0, 1000, 630));
        surface.UpdateLayout();
        var image = new RenderTargetBitmap(1000, 630, 96, 96, PixelFormats.Pbgra32);
        image.Render(surface);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(image));
        using (FileStream file = File.Create(name + ".png")) png.Save(file);
    }

    private void Run(bool testing)
    {
        test = testing;
        using (Stream xaml = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Remix.xaml"))
            win = (Window)XamlReader.Load(xaml);
        try
        {
            // If the read fails, folder stays "", which is the unlinked state.
            folder = File.Exists(Config) ? File.ReadAllText(Config) : Find(@"C:\workspace\Remix");
        }
        catch (Exception) { }

        Bind("Website", () => Process.Start(Url));
        Bind("Play", () => Go(0)); Bind("Library", () => Go(1)); Bind("Donate", () => Go(2));
        Bind("Choose", Choose); Bind("Browse", Browse); Bind("Forget", delegate { Save(""); });
        Bind("Primary", Primary);
        Bind("Second", delegate { if (tab == 0) Go(1); else if (IsArchive(folder)) SizeCheck(); else Choose(); });

        var motion = (CheckBox)win.FindName("Motion");
        // Motion starts on only when not testing, Windows client-area animation is enabled and no
        // reduce-motion flag file exists.
        motion.IsChecked = !test && SystemParameters.ClientAreaAnimation && !File.Exists(Path.Combine(Home, "reduce-motion"));
        motion.Click += delegate
        {
            Motion();
            try
            {
                Directory.CreateDirectory(Home);
                string flag = Path.Combine(Home, "reduce-motion");
                // The preference is stored as the flag file's existence; a failed save is ignored,
                // so the toggle still works for this session.
                if (motion.IsChecked ?? false) File.Delete(flag); else File.WriteAllText(flag, "1");
            }
            catch (Exception) { }
        };
        Motion(); Go(0);

        if (test)
        {
            // Captures each tab, then clears folder to capture the unlinked screen, and returns
            // before any message loop starts.
            Primary(); Shot("play");
            Go(1); Primary(); Shot("library");
            Go(2); Shot("donate");
            folder = ""; Go(0); Shot("missing"); return;
        }

        // Rerenders whenever the window regains focus, so folder changes made elsewhere show up.
        win.Activated += delegate { Render(); };
        new System.Windows.Application().Run(win);
    }

    /// <summary>
    /// WPF and the folder dialog need an STA thread. Returns 0 on success and 1 on an unhandled
    /// error.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        bool testing = args.Length == 1 && args[0] == "--test";
        try { new Remix().Run(testing); return 0; }
        catch (Exception error)
        {
            if (testing) Console.Error.WriteLine(error);
            else MessageBox.Show(error.Message, "Project Remix");
            return 1;
        }
    }
}
