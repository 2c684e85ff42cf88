/*
 * Builds a borderless setup window whose screens are assembled in code and swapped with animations
 * on a fixed left-hand stage. The constructor reads command-line flags and looks for an earlier
 * install in the registry. On load it opens the capture, uninstall-confirm or welcome path.
 * Install and removal run on background threads that report only through SetProgress, then post
 * Installed, Removed or Fail back to the dispatcher. The shared fields primary and escape hold
 * what Enter and Escape do on the current screen, and busy blocks closing and re-entry while a
 * worker runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Diagnostics;
using Path = System.IO.Path;

namespace Wind {
  class SetupWindow : Window {
    /// <summary>
    /// Fixed window and root size; Capture renders at the same 900 by 560 pixels.
    /// </summary>
    const int W = 900, H = 560;
    readonly bool uninstall;
    readonly bool demo;
    readonly string targetDir;
    readonly string capture;
    readonly string payloadFile;
    readonly string version;
    readonly Existing existing;
    /// <summary>
    /// art holds the crossfading background pictures; stage is the 390-wide column that screens
    /// occupy; root stacks art, shade, stage and window buttons in that order, so later layers draw
    /// on top.
    /// </summary>
    readonly Grid art = new Grid { Background = Brushes.Transparent };
    readonly Grid stage = new Grid { Margin = new Thickness(48, 40, 0, 40), Width = 390, HorizontalAlignment = HorizontalAlignment.Left };
    readonly Grid root = new Grid();

    /// <summary>
    /// Install target: the existing install's folder or a default, and it can change only through
    /// the Change button on the welcome screen.
    /// </summary>
    string dir;
    /// <summary>
    /// busy is true while a worker thread runs; it cancels Closing, disables the close button and
    /// makes Start and StartRemove return early.
    /// </summary>
    bool shortcut = true, deleteData, busy;
    Border bar;
    TextBlock percent, step;
    FrameworkElement current;
    /// <summary>
    /// Actions for Enter and Escape, reassigned by every screen; null turns the key off.
    /// </summary>
    Action primary, escape;
    DispatcherTimerLite artTimer;
    /// <summary>
    /// Highest progress fraction shown so far, from 0 to 1; SetProgress never lowers it.
    /// </summary>
    double shownProgress;

    public SetupWindow(string[] args) {
      uninstall = args.Contains("--uninstall");
      demo = args.Contains("--demo");
      int captureAt = Array.IndexOf(args, "--capture");
      // The argument after --capture is the folder the screenshots are written to; a trailing
      // --capture gives null.
      capture = captureAt >= 0 && captureAt + 1 < args.Length ? args[captureAt + 1] : null;
      int payloadAt = Array.IndexOf(args, "--payload");
      payloadFile = payloadAt >= 0 && payloadAt + 1 < args.Length ? args[payloadAt + 1] : null;
      int uninstallAt = Array.IndexOf(args, "--uninstall");
      // --uninstall may be followed by a folder: "--uninstall C:\X" gives C:\X, while "--uninstall
      // --demo" or a trailing flag gives null.
      targetDir = uninstallAt >= 0 && uninstallAt + 1 < args.Length && !args[uninstallAt + 1].StartsWith("--") ? args[uninstallAt + 1] : null;
      // Version text comes from an embedded resource, and is empty when the resource is absent.
      version = ReadText("version") ?? "";
      existing = FindExisting();
      // An existing install's folder wins; otherwise the default is Programs under the user's
      // local application data.
      dir = existing != null ? existing.Dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Wind Client");

      Title = "Wind Client";
      Width = W; Height = H;
      WindowStyle = WindowStyle.None;
      // A transparent, frameless window is what lets the rounded clip on root show as rounded
      // corners.
      AllowsTransparency = true;
      ResizeMode = ResizeMode.NoResize;
      Background = Brushes.Transparent;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      FontFamily = Widgets.Font;

      root.Width = W; root.Height = H;
      root.Background = Brushes.Black;
      root.Clip = new RectangleGeometry(new Rect(0, 0, W, H), 22, 22);
      root.Children.Add(art);
      // Solid black over the left 46 percent, fading to clear by 82 percent, so the stage text
      // sits on black while the art shows on the right.
      var shade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
      shade.GradientStops.Add(new GradientStop(Colors.Black, 0));
      shade.GradientStops.Add(new GradientStop(Colors.Black, 0.46));
      shade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.82));
      // Not hit-testable, so presses over the shaded area reach art and can drag the window.
      root.Children.Add(new Rectangle { Fill = shade, IsHitTestVisible = false });
      root.Children.Add(stage);
      root.Children.Add(WindowButtons());
      Content = root;

      // DragMove throws InvalidOperationException if the button is no longer down; the throw is
      // swallowed.
      art.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) try { DragMove(); } catch (InvalidOperationException) { } };
      KeyDown += (s, e) => {
        if (e.Key == System.Windows.Input.Key.Return && primary != null) primary();
        if (e.Key == System.Windows.Input.Key.Escape && escape != null) escape();
      };
      // Cancelling here also stops Alt+F4 and other system close requests while work is running.
      Closing += (s, e) => { if (busy) e.Cancel = true; };
      Loaded += (s, e) => {
        ShowArt(uninstall ? "art3" : "art1", true);
        // Capture takes precedence over the uninstall flag; otherwise uninstall goes straight to
        // the confirm screen.
        if (capture != null) Capture();
        else if (uninstall) Confirm();
        else Welcome();
      };
    }

    FrameworkElement WindowButtons() {
      var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 14, 14, 0) };
      // The path data draws a minus sign and an X.
      panel.Children.Add(Chrome("M0 6 H12", () => WindowState = WindowState.Minimized));
      panel.Children.Add(Chrome("M0 0 L12 12 M12 0 L0 12", () => { if (!busy) Close(); }));
      return panel;
    }

    FrameworkElement Chrome(string d, Action click) {
      var button = new Border {
        Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
        Child = new System.Windows.Shapes.Path { Data = Geometry.Parse(d), Stroke = Brushes.White, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
      };
      button.MouseEnter += (s, e) => button.Background = Widgets.Rgb(0, 0, 0, 110);
      button.MouseLeave += (s, e) => button.Background = Brushes.Transparent;
      // Marks the press as handled so it goes no further; the click itself fires on release.
      button.MouseLeftButtonDown += (s, e) => e.Handled = true;
      button.MouseLeftButtonUp += (s, e) => click();
      return button;
    }

    /// <summary>
    /// Adds the new picture above the current ones, zooms it from 1.07 to 1 and fades it in,
    /// starting at 0.6 for the very first picture so the window never opens blank. The action
    /// passed last removes every picture that was present before.
    /// </summary>
    void ShowArt(string name, bool first) {
      var next = Widgets.Picture(name);
      // Snapshot taken before adding next, so the new picture is never among those removed.
      var old = art.Children.Cast<UIElement>().ToArray();
      art.Children.Add(next);
      var scale = new ScaleTransform();
      next.RenderTransformOrigin = new Point(0.5, 0.5);
      next.RenderTransform = scale;
      Motion.Run(1.07, 1, v => { scale.ScaleX = v; scale.ScaleY = v; }, 40, 13);
      Motion.Run(first ? 0.6 : 0, 1, v => next.Opacity = Math.Max(0, Math.Min(1, v)), 40, 14, 0, () => {
        foreach (var item in old) art.Children.Remove(item);
      });
    }

    void Show(StackPanel screen) {
      screen.VerticalAlignment = VerticalAlignment.Center;
      // The outgoing screen slides 50 to the left and fades. It cannot be clicked during its exit,
      // and it leaves the stage when the fade ends.
      var leaving = current;
      if (leaving != null) {
        var move = new System.Windows.Media.TranslateTransform();
        leaving.RenderTransform = move;
        leaving.IsHitTestVisible = false;
        Motion.Run(0, -50, v => move.X = v, Motion.Soft, Motion.SoftD);
        Motion.Run(1, 0, v => leaving.Opacity = Math.Max(0, v), Motion.Soft, Motion.SoftD, 0, () => stage.Children.Remove(leaving));
      }
      stage.Children.Add(screen);
      current = screen;
      double delay = 0.03;
      // Children rise in one after another, with delays of 0.03, 0.08, 0.13 and so on.
      foreach (UIElement child in screen.Children) { Motion.Rise(child, delay, 22); delay += 0.05; }
    }

    /// <summary>
    /// Returns a column whose children are top, title and body in that order; Confirm relies on the
    /// body being at index 2.
    /// </summary>
    StackPanel Heading(FrameworkElement top, string title, string body) {
      var column = new StackPanel();
      top.HorizontalAlignment = HorizontalAlignment.Left;
      column.Children.Add(top);
      var heading = Widgets.Text(title, 38, FontWeights.Bold, Widgets.Ink);
      heading.Margin = new Thickness(0, 22, 0, 0);
      column.Children.Add(heading);
      var copy = Widgets.Text(body, 18, FontWeights.Normal, Widgets.Muted);
      copy.Margin = new Thickness(0, 6, 0, 0);
      column.Children.Add(copy);
      return column;
    }

    // ---------- Screens ----------

    void Welcome() {
      primary = Start; escape = Close;
      var screen = Heading(Widgets.Logo(82), Strings.Get(existing != null ? "reinstall" : "install"), string.Format(Strings.Get("version"), version));

      var pathBox = new Border { Background = Widgets.Fill, CornerRadius = new CornerRadius(15), Padding = new Thickness(16, 12, 12, 12), Margin = new Thickness(0, 26, 0, 0) };
      var path = new Grid();
      path.ColumnDefinitions.Add(new ColumnDefinition());
      path.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      var pathText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      pathText.Children.Add(Widgets.Text(Strings.Get("location"), 14, FontWeights.Normal, Widgets.Muted));
      var pathValue = Widgets.Text(dir, 15, FontWeights.SemiBold, Widgets.Ink);
      pathValue.TextWrapping = TextWrapping.NoWrap;
      pathValue.TextTrimming = TextTrimming.CharacterEllipsis;
      pathText.Children.Add(pathValue);
      path.Children.Add(pathText);
      // A found install fixes the folder, so Change is dimmed and disabled, and its handler also
      // refuses.
      var change = new Btn(Strings.Get("change"), Kind.Plain) { Height = 42, Width = 92, Margin = new Thickness(12, 0, 0, 0), IsEnabled = existing == null, Opacity = existing == null ? 1 : .4 };
      Grid.SetColumn(change, 1);
      change.Click += () => {
        if (existing != null) return;
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = dir }) {
          if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
            // Always ends in the app's own folder name: picking C:\Apps gives C:\Apps plus that
            // name, while a pick that already ends in it is kept as is.
            dir = Path.GetFileName(dialog.SelectedPath) == "Wind Client" ? dialog.SelectedPath : Path.Combine(dialog.SelectedPath, "Wind Client");
            pathValue.Text = dir;
          }
        }
      };
      path.Children.Add(change);
      pathBox.Child = path;
      screen.Children.Add(pathBox);

      screen.Children.Add(SwitchRow(Strings.Get("desktop"), shortcut, v => shortcut = v, 12));

      var go = new Btn(Strings.Get("installBtn"), Kind.Primary) { Margin = new Thickness(0, 22, 0, 0) };
      go.Click += Start;
      screen.Children.Add(go);

      var terms = Widgets.Text(Strings.Get("terms"), 14, FontWeights.Normal, Widgets.Muted);
      terms.Margin = new Thickness(0, 12, 0, 0);
      terms.HorizontalAlignment = HorizontalAlignment.Center;
      terms.Cursor = System.Windows.Input.Cursors.Hand;
      terms.MouseLeftButtonUp += (o, e) => System.Diagnostics.Process.Start("https://product.example/terms.html");
      screen.Children.Add(terms);
      Show(screen);
    }

    /// <summary>
    /// Label on the left, Switch on the right; every toggle passes the new state to changed. top is
    /// the row's top margin.
    /// </summary>
    FrameworkElement SwitchRow(string label, bool on, Action<bool> changed, double top) {
      var row = new Grid { Margin = new Thickness(16, top, 4, 0) };
      var title = Widgets.Text(label, 17, FontWeights.Medium, Widgets.Ink);
      title.VerticalAlignment = VerticalAlignment.Center;
      row.Children.Add(title);
      var sw = new Switch(on) { HorizontalAlignment = HorizontalAlignment.Right };
      sw.Changed += () => changed(sw.On);
      row.Children.Add(sw);
      return row;
    }

    // ---------- Progress ----------

    void Progress(string title) {
      // No key actions while work runs.
      primary = null; escape = null;
      var screen = new StackPanel();
      var mark = Widgets.Logo(82); mark.HorizontalAlignment = HorizontalAlignment.Left;
      screen.Children.Add(mark);
      var heading = Widgets.Text(title, 38, FontWeights.Bold, Widgets.Ink);
      heading.Margin = new Thickness(0, 22, 0, 0);
      screen.Children.Add(heading);
      percent = Widgets.Text("0%", 60, FontWeights.Bold, Widgets.Ink);
      percent.Margin = new Thickness(0, 16, 0, 0);
      screen.Children.Add(percent);
      var track = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Widgets.Fill, Margin = new Thickness(0, 12, 0, 0), ClipToBounds = true };
      // Starts at zero width and grows to 390, the stage width, in SetProgress.
      bar = new Border { Width = 0, CornerRadius = new CornerRadius(4), Background = Widgets.Accent, HorizontalAlignment = HorizontalAlignment.Left };
      track.Child = bar;
      screen.Children.Add(track);
      step = Widgets.Text(Strings.Get("prepare"), 17, FontWeights.Normal, Widgets.Muted);
      step.Margin = new Thickness(0, 12, 0, 0);
      screen.Children.Add(step);
      Show(screen);
      // Reset for each run, so a retry starts from zero.
      shownProgress = 0;
    }

    /// <summary>
    /// Safe to call from worker threads because all the work is posted to the dispatcher. p is
    /// clamped to between shownProgress and 1: with 0.4 shown, a call with 0.3 animates nothing,
    /// and 1.2 becomes 1. A null label leaves the step text unchanged.
    /// </summary>
    void SetProgress(double p, string label) {
      Dispatcher.BeginInvoke(new Action(() => {
        p = Math.Max(shownProgress, Math.Min(1, p));
        if (p > shownProgress) {
          double from = shownProgress;
          shownProgress = p;
          Motion.Run(from, p, v => {
            // Width tracks the fraction of 390, so 0.5 gives 195.
            bar.Width = Math.Max(0, v * 390);
            percent.Text = (int)Math.Round(Math.Min(1, v) * 100) + "%";
          }, 120, 22);
        }
        if (label != null) step.Text = label;
      }));
    }

    // ---------- Outcomes ----------

    void Finish(FrameworkElement mark, string title, string body, Btn main, Btn other) {
      var screen = Heading(mark, title, body);
      var actions = new StackPanel { Margin = new Thickness(0, 30, 0, 0) };
      actions.Children.Add(main);
      // The optional second button is spaced 10 below the main one.
      if (other != null) { other.Margin = new Thickness(0, 10, 0, 0); actions.Children.Add(other); }
      screen.Children.Add(actions);
      Show(screen);
    }

    /// <summary>
    /// retry is whatever should be tried again: Start, Welcome or Confirm. It is wired to both the
    /// Retry button and Enter.
    /// </summary>
    void Fail(string reason, Action retry) {
      busy = false;
      StopArt();
      var again = new Btn(Strings.Get("retry"), Kind.Primary); again.Click += retry; primary = retry;
      var quit = new Btn(Strings.Get("close"), Kind.Plain); quit.Click += Close; escape = Close;
      Finish(Widgets.Mark(false), Strings.Get("error"), reason, again, quit);
    }

    void StopArt() {
      if (artTimer != null) { artTimer.Stop(); artTimer = null; }
    }

    // ---------- Install ----------

    bool AppRunning(string folder) {
      // Matches processes by the app's executable name whose main module lies under folder,
      // compared without case. A process whose module cannot be read counts as running.
      foreach (var process in Process.GetProcessesByName("Wind Client"))
        try { if (process.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return true; }
        catch (Exception) { return true; }
      return false;
    }

    bool CanWrite(string folder) {
      // An all-users install runs elevated, so no probe is made. Otherwise the folder is created
      // and left in place, and a probe file is written and deleted; any exception means not
      // writable.
      if (existing != null && existing.AllUsers) return true;
      try {
        Directory.CreateDirectory(folder);
        var probe = Path.Combine(folder, ".wind-write-test");
        File.WriteAllText(probe, "");
        File.Delete(probe);
        return true;
      } catch (Exception) { return false; }
    }

    void Start() {
      if (busy) return;
      // A folder error returns to Welcome so another folder can be picked; an open app retries
      // Start itself. Demo mode skips both checks.
      if (!demo && !CanWrite(dir)) { Fail(Strings.Get("errFolder"), Welcome); return; }
      if (!demo && AppRunning(dir)) { Fail(Strings.Get("errOpen"), Start); return; }
      busy = true;
      Progress(Strings.Get("installing"));
      int frame = 0;
      // Cycles the art from art1 to art2, art3 and back to art1: frame goes 1, 2, 0, 1 and so on.
      artTimer = new DispatcherTimerLite(7000, () => { frame = (frame + 1) % 3; ShowArt("art" + (frame + 1), false); });

      var worker = new System.Threading.Thread(demo ? DemoInstall : (System.Threading.ThreadStart)RealInstall);
      // A background thread cannot keep the process alive after the window closes.
      worker.IsBackground = true;
      worker.Start();
    }

    void DemoInstall() {
      // 50 steps of 70 ms, about 3.5 seconds.
      for (int i = 1; i <= 50; i++) { System.Threading.Thread.Sleep(70); SetProgress(i / 50.0, Strings.Get("copying")); }
      Dispatcher.BeginInvoke(new Action(Installed));
    }

    /// <summary>
    /// Reports progress in three phases: extraction from 0 to 10 percent, the installer run from 10
    /// to 96 percent, then 100.
    /// </summary>
    void RealInstall() {
      // The installer is embedded; extract it to a temp file and run it silently.
      string tempDir = null;
      try {
        // A --payload file is run in place and no temp folder is made; otherwise the embedded
        // resource is copied into a uniquely named temp folder.
        string installer = payloadFile;
        if (installer == null) {
          tempDir = Path.Combine(Path.GetTempPath(), "WindSetup-" + Guid.NewGuid().ToString("N"));
          Directory.CreateDirectory(tempDir);
          installer = Path.Combine(tempDir, "Wind-Client-Setup.exe");
          using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload"))
          using (var dst = File.Create(installer)) {
            var buffer = new byte[1 << 20];
            long copied = 0;
            int n;
            while ((n = src.Read(buffer, 0, buffer.Length)) > 0) {
              dst.Write(buffer, 0, n);
              copied += n;
              // Copying fills the first tenth: half the resource copied gives 0.05.
              SetProgress(0.10 * copied / src.Length, null);
            }
          }
        }

        bool allUsers = existing != null && existing.AllUsers;
        string sizeText = ReadText("size");
        // A missing size resource forces the time-based estimate, so the fallback of 1 is never
        // used as a divisor.
        bool reinstall = existing != null || sizeText == null;
        long total = long.Parse(sizeText ?? "1");

        // Silent run with the install scope and target folder passed as switches; the runas verb
        // asks Windows for elevation when the install is for all users.
        var start = new ProcessStartInfo(installer, "/S " + (allUsers ? "/allusers" : "/currentuser") + " /D=" + dir);
        start.UseShellExecute = true;
        if (allUsers) start.Verb = "runas";
        var child = Process.Start(start);

        var clock = Stopwatch.StartNew();
        // Polls every 250 ms. The time curve gives about 0.63 at 12 s, 0.86 at 24 s and 0.95 at 36
        // s, never reaching 1. The size estimate is bytes in dir divided by the expected total,
        // capped at 1. Either way, the reported value tops out at 0.96.
        while (!child.WaitForExit(250)) {
          // Without a known size, or when the folder already holds files, progress is estimated over time.
          double estimate = reinstall ? 1 - Math.Exp(-clock.Elapsed.TotalSeconds / 12) : Math.Min(1, (double)FolderSize(dir) / total);
          SetProgress(0.10 + 0.86 * estimate, Strings.Get(estimate > .9 ? "finishing" : "copying"));
        }
        // The throw is caught below and becomes a retryable failure screen.
        if (child.ExitCode != 0 || !File.Exists(Path.Combine(dir, "Wind Client.exe"))) throw new Exception();

        // With the switch off, the shortcut is deleted from both the user and the common desktop
        // after installing; failures are ignored.
        if (!shortcut)
          foreach (var place in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory }) {
            var path = Path.Combine(Environment.GetFolderPath(place), "Wind Client.lnk");
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
          }

        SetProgress(1, Strings.Get("finishing"));
        Dispatcher.BeginInvoke(new Action(Installed));
      } catch (Exception) {
        Dispatcher.BeginInvoke(new Action(() => Fail(Strings.Get("errRun"), Start)));
      } finally {
        // The temp folder is removed once the installer has exited or failed to start, and a
        // failure to delete it is ignored.
        if (tempDir != null)
          try { Directory.Delete(tempDir, true); } catch (Exception) { }
      }
    }

    /// <summary>
    /// Open, or Enter, launches the installed program (except in demo mode) and then closes; Escape
    /// only closes.
    /// </summary>
    void Installed() {
      busy = false;
      StopArt();
      var open = new Btn(Strings.Get("open"), Kind.Primary);
      Action run = () => {
        if (!demo) Process.Start(Path.Combine(dir, "Wind Client.exe"));
        Close();
      };
      open.Click += run; primary = run;
      escape = Close;
      Finish(Widgets.Mark(true), Strings.Get("ready"), Strings.Get("readyBody"), open, null);
    }

    // ---------- Uninstall ----------

    void Confirm() {
      primary = null; escape = Close;
      var screen = Heading(Widgets.Logo(82), Strings.Get("removeQ"), Strings.Get("keep"));
      // Index 2 is the body text placed by Heading.
      var body = (TextBlock)screen.Children[2];

      // Turning on data deletion swaps the body text and colours it red; turning it off restores
      // the kept-data text.
      var toggle = SwitchRow(Strings.Get("data"), deleteData, v => { deleteData = v; body.Text = Strings.Get(v ? "all" : "keep"); body.Foreground = v ? Widgets.Red : Widgets.Muted; }, 24);
      // Replaces SwitchRow's 16 left indent so the row lines up with the heading.
      toggle.Margin = new Thickness(0, 24, 4, 0);
      screen.Children.Add(toggle);

      var actions = new Grid { Margin = new Thickness(0, 26, 0, 0) };
      actions.ColumnDefinitions.Add(new ColumnDefinition());
      // Two equal button columns with a 12-wide gap between them.
      actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
      actions.ColumnDefinitions.Add(new ColumnDefinition());
      var cancel = new Btn(Strings.Get("cancel"), Kind.Plain); cancel.Click += Close;
      actions.Children.Add(cancel);
      var remove = new Btn(Strings.Get("remove"), Kind.Danger);
      Grid.SetColumn(remove, 2);
      remove.Click += StartRemove;
      actions.Children.Add(remove);
      screen.Children.Add(actions);
      Show(screen);
    }

    void StartRemove() {
      if (busy) return;
      // The folder passed after --uninstall wins over the registry entry; with neither, a non-demo
      // run fails back to Confirm.
      string folder = targetDir ?? (existing != null ? existing.Dir : null);
      if (!demo && folder == null) { Fail(Strings.Get("errRun"), Confirm); return; }
      if (!demo && AppRunning(folder)) { Fail(Strings.Get("errOpen"), Confirm); return; }
      busy = true;
      Progress(Strings.Get("removing"));
      var worker = new System.Threading.Thread(() => RemoveWork(folder));
      worker.IsBackground = true;
      worker.Start();
    }

    void RemoveWork(string folder) {
      try {
        // Demo: 40 steps of 60 ms.
        if (demo) { for (int i = 1; i <= 40; i++) { System.Threading.Thread.Sleep(60); SetProgress(i / 40.0, null); } }
        else {
          // Measured before the uninstaller runs and kept at least 1 so the fraction below never
          // divides by zero.
          long total = Math.Max(1, FolderSize(folder));
          // Without a registry entry, the first "Uninstall *.exe" in the folder is used; if there
          // is none, First throws, which ends in the failure screen.
          string uninstaller = existing != null ? existing.Uninstaller : Directory.GetFiles(folder, "Uninstall *.exe").First();
          bool allUsers = existing != null && existing.AllUsers;
          var start = new ProcessStartInfo(uninstaller, "/S " + (allUsers ? "/allusers" : "/currentuser"));
          start.UseShellExecute = true;
          if (allUsers) start.Verb = "runas";
          Process.Start(start).WaitForExit();

          var wait = Stopwatch.StartNew();
          string exe = Path.Combine(folder, "Wind Client.exe");
          // After the uninstaller exits, polls every 200 ms for up to 90 s until the program's exe
          // is gone. Progress is 0.85 times the share removed: a folder at 40 percent of its
          // starting size gives 0.51.
          while (File.Exists(exe) && wait.Elapsed.TotalSeconds < 90) {
            System.Threading.Thread.Sleep(200);
            SetProgress(0.85 * (1 - (double)FolderSize(folder) / total), null);
          }
          if (File.Exists(exe)) throw new Exception();

          // The listed folders in the user's roaming application data go to the Recycle Bin rather
          // than being deleted outright, and only error dialogs are shown.
          if (deleteData)
            foreach (var name in new[] { ".windclient", "Wind Client", ".whaleclient", "Whale Client" }) {
              var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
              if (Directory.Exists(path))
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
          SetProgress(1, null);
        }
        Dispatcher.BeginInvoke(new Action(Removed));
      } catch (Exception) {
        Dispatcher.BeginInvoke(new Action(() => Fail(Strings.Get("errRun"), Confirm)));
      }
    }

    void Removed() {
      busy = false;
      var close = new Btn(Strings.Get("close"), Kind.Primary); close.Click += Close;
      primary = Close; escape = Close;
      Finish(Widgets.Mark(true), Strings.Get("removed"), Strings.Get("removedBody"), close, null);
    }

    // ---------- Helpers ----------

    static long FolderSize(string path) {
      long total = 0;
      try {
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
          try { total += new FileInfo(file).Length; } catch (Exception) { }
      } catch (Exception) { }
      return total;
    }

    static string ReadText(string name) {
      // Trimmed text of the named manifest resource, or null when no such resource exists.
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
        return stream != null ? new StreamReader(stream).ReadToEnd().Trim() : null;
      }
    }

    /// <summary>
    /// Searches the current-user uninstall entries first, then the machine-wide ones. It returns
    /// the first entry with one of the two app display-name prefixes whose UninstallString starts
    /// with a quoted path to an existing file. For "\"C:\X\Uninstall.exe\" /S", the exe is
    /// C:\X\Uninstall.exe and Dir is C:\X. AllUsers is true only for a machine-wide entry.
    /// </summary>
    static Existing FindExisting() {
      foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
      using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
        if (uninstall == null) continue;
        foreach (var name in uninstall.GetSubKeyNames())
          using (var key = uninstall.OpenSubKey(name)) {
            var display = key == null ? null : key.GetValue("DisplayName") as string;
            var command = key == null ? null : key.GetValue("UninstallString") as string;
            if (display == null || command == null || !command.StartsWith("\"")) continue;
            if (!display.StartsWith("Wind Client") && !display.StartsWith("Whale Client")) continue;
            string exe = command.Substring(1, command.IndexOf('"', 1) - 1);
            if (!File.Exists(exe)) continue;
            return new Existing { Uninstaller = exe, Dir = Path.GetDirectoryName(exe), AllUsers = root == Microsoft.Win32.Registry.LocalMachine };
          }
      }
      return null;
    }

    /// <summary>
    /// Shows each screen in turn with the real screen methods but starts no worker, then saves a
    /// PNG of root per screen into the capture folder and shuts the application down after the last
    /// one.
    /// </summary>
    void Capture() {
      var steps = new List<KeyValuePair<string, Action>> {
        new KeyValuePair<string, Action>("1-welcome", Welcome),
        new KeyValuePair<string, Action>("2-progress", () => { Progress(Strings.Get("installing")); bar.Width = 240; percent.Text = "62%"; step.Text = Strings.Get("copying"); }),
        new KeyValuePair<string, Action>("3-done", Installed),
        new KeyValuePair<string, Action>("4-fail", () => Fail(Strings.Get("errOpen"), Start)),
        new KeyValuePair<string, Action>("5-confirm", Confirm),
        new KeyValuePair<string, Action>("6-removed", Removed)
      };
      // Shot after the page rises and the crossfade ends, so its one-way animation is in its final pose.
      int i = 0;
      Action next = null;
      // Declared before it is assigned so the lambda can call itself; i is shared across calls and
      // advances one step each time.
      next = () => {
        if (i == steps.Count) { System.Windows.Application.Current.Shutdown(); return; }
        var s = steps[i++];
        s.Value();
        DispatcherTimerLite timer = null;
        timer = new DispatcherTimerLite(2200, () => {
          // Stopped on its first tick, so each screen is saved exactly once before moving on.
          timer.Stop();
          var bitmap = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
          bitmap.Render(root);
          var encoder = new PngBitmapEncoder();
          encoder.Frames.Add(BitmapFrame.Create(bitmap));
          using (var file = File.Create(Path.Combine(capture, s.Key + ".png"))) encoder.Save(file);
          next();
        });
      };
      next();
    }
  }
}
