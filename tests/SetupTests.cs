/*
 * Drives setup as Installer.Main joins it, with the test command's temporary HOME as the parent
 * folder. Tests share that folder, so they run one at a time in this one class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SquadHarborSetup;
using Xunit;

/// <summary>
/// Tests drive the real InstallerFlow through a SetupWindow on the test thread, clicking its
/// visible buttons and checking the heading, message, footnote and button set each screen leaves,
/// plus one test that calls Installer's private Extract through reflection. Open installs a Windows
/// Forms synchronization context before the flow starts, so async steps resume on this thread;
/// WaitFor then pumps messages until the expected heading appears. Reset shapes the destination as
/// installed or not before a window opens, and Stage with Zip builds the folder and in-memory
/// archive that Extract needs.
/// </summary>
public class SetupTests {
  private static readonly string Parent = Installer.DefaultParent();
  private static readonly string Destination = Installer.Destination(Parent);
  private const string Welcome = "Welcome! Let's set up SquadHarbor.";

  [Fact]
  public void UnsupportedPcShowsOnlyClose() {
    // Cleared again in the finally block so the following tests run with this variable unset.
    Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", "ARM64");
    try {
      SetupWindow window = Open();
      Assert.Equal("SquadHarbor can't be installed here", window.Heading);
      Assert.Equal(new[] { "Close" }, Buttons(window));
      Click(window, "Close");
      // The Close button disposes the window, which is why this test opens it without a using
      // block.
      Assert.True(window.IsDisposed);
    } finally {
      Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", null);
    }
  }

  [Fact]
  public void WelcomeFollowsWhetherTheFolderIsInstalled() {
    Reset(false);
    using (SetupWindow window = Open()) {
      Assert.Equal(Welcome, window.Heading);
      // The expected texts repeat the flow's formatting: 35523689 bytes / 1048576 is about 33.88,
      // shown as "33.9" with N1, and 89720642 gives "85.6".
      Assert.Contains("(" + (35523689.0 / 1048576.0).ToString("N1") + " MiB)", window.Message);
      Assert.Contains((89720642.0 / 1048576.0).ToString("N1") + " MiB on disk", window.Message);
      Assert.Equal("Installs to " + Path.Combine(Parent, "squadharbor"), window.Footnote);
      Assert.Equal(new[] { "Install", "Cancel" }, Buttons(window));
    }
    Reset(true);
    using (SetupWindow window = Open()) {
      Assert.Equal("SquadHarbor is already on this computer", window.Heading);
      Assert.Equal(new[] { "Continue", "Cancel" }, Buttons(window));
    }
  }

  [Fact]
  public void InstallRefusesANameThatIsTaken() {
    // Runs the same check twice, once with a plain file taking the destination name and once with
    // a folder.
    foreach (bool file in new[] { true, false }) {
      Reset(false);
      if (file) File.WriteAllText(Destination, "");
      else Directory.CreateDirectory(Destination);
      using (SetupWindow window = Open()) {
        Click(window, "Install");
        Assert.Equal("Please pick a different place", window.Heading);
        Click(window, "Try again");
        Assert.Equal(Welcome, window.Heading);
      }
    }
  }

  [Fact]
  public void InstallWithoutTheArchiveFailsAndLeavesNoStagingFolder() {
    Reset(false);
    using (SetupWindow window = Open()) {
      Click(window, "Install");
      WaitFor(window, "Something went wrong");
      Assert.StartsWith("Setup is missing its included app files. ", window.Message);
      // A failed install must leave no ".sh-*" staging folder in Parent.
      Assert.Empty(Directory.GetDirectories(Parent, ".sh-*"));
      Click(window, "Try again");
      Assert.Equal(Welcome, window.Heading);
    }
  }

  [Fact]
  public void ContinueShowsWhenTheSetupScriptCannotStart() {
    Reset(true);
    // Four levels up from the test binaries to the stubs folder; the test expects the script
    // launch to fail from there and the message to quote Destination.
    Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
    using (SetupWindow window = Open()) {
      Click(window, "Continue");
      WaitFor(window, "Something went wrong");
      Assert.StartsWith("The next step of setup couldn't start.", window.Message);
      Assert.Contains("\"" + Destination + "\"", window.Message);
    }
  }

  [Fact]
  public void ExtractLandsExactlyTheExpectedFilesInsideTheAppFolder() {
    MethodInfo extract = typeof(Installer).GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);
    string stage = Stage();
    Reports reports = new Reports();
    extract.Invoke(null, new object[] { Zip(("squadharbor/a.bin", 50000000), ("squadharbor/lib/b.bin", 39720642)),
      stage, Path.Combine(stage, "squadharbor"), reports });
    // Both entries together must land in full: 50000000 + 39720642 = 89720642 bytes.
    Assert.Equal(89720642L, Directory.GetFiles(stage, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length));
    // One report for each whole percent from 1 to 99.
    Assert.Equal(99, reports.Count);
    // No report reaches the full size.
    Assert.True(reports.Last() < 89720642L);
    Directory.Delete(stage, true);

    // The cases are an entry outside "squadharbor/", a folder entry ending in a slash, and too few
    // files in total.
    foreach (var bad in new[] {
      ("squadharbor-x/a.bin", "Setup contains an invalid app file path."),
      ("squadharbor/folder/", "Setup contains an invalid app file path."),
      ("squadharbor/a.bin", "Setup contains fewer files than expected.") }) {
      stage = Stage();
      // Reflection wraps whatever Extract throws, so the message is read from InnerException.
      Exception error = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null,
        new object[] { Zip((bad.Item1, 0)), stage, Path.Combine(stage, "squadharbor"), new Reports() }));
      Assert.Equal(bad.Item2, error.InnerException.Message);
      Directory.Delete(stage, true);
    }
  }

  private static SetupWindow Open() {
    // Must come before the flow starts so its awaits resume on this thread instead of the thread
    // pool.
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    SetupWindow.Prepare();
    SetupWindow window = new SetupWindow();
    new InstallerFlow(window).Start();
    window.Show();
    return window;
  }

  private static string[] Buttons(SetupWindow window) {
    // Order follows Controls.AddRange in SetupWindow, so primary comes before secondary.
    return window.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Text).ToArray();
  }

  private static void Click(SetupWindow window, string text) {
    // Single throws when no visible button, or more than one, has this text, which fails the test.
    window.Controls.OfType<Button>().Single(b => b.Visible && b.Text == text).PerformClick();
  }

  /// <summary>
  /// Pumps the UI's messages, as Application.Run would, while the async flow runs.
  /// </summary>
  private static void WaitFor(SetupWindow window, string heading) {
    // Gives up after 30 seconds, and the failure names the heading still showing.
    DateTime end = DateTime.Now.AddSeconds(30);
    while (window.Heading != heading) {
      Assert.True(DateTime.Now < end, "Still on: " + window.Heading);
      Application.DoEvents();
      Thread.Sleep(20);
    }
  }

  private static void Reset(bool installed) {
    // The destination may be a file left by an earlier test, so both kinds are removed.
    if (File.Exists(Destination)) File.Delete(Destination);
    if (Directory.Exists(Destination)) Directory.Delete(Destination, true);
    if (!installed) return;
    // Two empty scripts in a "scripts" folder are what these tests use as an installed copy.
    Directory.CreateDirectory(Path.Combine(Destination, "scripts"));
    File.WriteAllText(Path.Combine(Destination, "scripts", "setup-windows.ps1"), "");
    File.WriteAllText(Path.Combine(Destination, "scripts", "setup-windows-ui.ps1"), "");
  }

  private static string Stage() {
    return Directory.CreateDirectory(Path.Combine(Parent, "stage-" + Guid.NewGuid().ToString("N"))).FullName;
  }

  private static Stream Zip(params (string name, long size)[] files) {
    MemoryStream stream = new MemoryStream();
    // Entries are filled in 64 KiB chunks; 39720642 bytes is 606 full chunks plus 5826 bytes, and
    // a size of 0 writes an empty entry.
    byte[] chunk = Enumerable.Repeat((byte)'a', 65536).ToArray();
    // leaveOpen is true because disposing the archive writes its central directory, and the stream
    // has to outlive that.
    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
      foreach (var file in files) {
        using (Stream entry = archive.CreateEntry(file.name).Open()) {
          for (long left = file.size; left > 0; left -= chunk.Length) entry.Write(chunk, 0, (int)Math.Min(left, chunk.Length));
        }
      }
    }
    stream.Position = 0;
    return stream;
  }

  /// <summary>
  /// Keeps every reported value in order, so tests can count them and read the last one.
  /// </summary>
  private sealed class Reports : List<long>, IProgress<long> {
    public void Report(long value) { Add(value); }
  }
}
