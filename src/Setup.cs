/*
 * Runs a Windows Forms setup wizard that checks the PC, installs an embedded app archive into a
 * chosen folder, and launches a PowerShell setup script. InstallerFlow drives the screens on the
 * UI thread and calls Installer, which does the checks and file work. Installer verifies the
 * embedded archive by length and SHA-256, then extracts it into a randomly named staging folder
 * with progress. Only after the extracted files pass their checks is the app folder moved to the
 * destination. The staging folder is then deleted. StartSetup then runs the script and waits on a
 * named event until the script signals it is ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SquadHarborSetup;

internal static class Installer {
  private const string AppFolder = "squadharbor";
  private const string EmbeddedArchive = "SquadHarbor.Host.zip";

  [STAThread]
  private static void Main() {
    SetupWindow.Prepare();
    using (SetupWindow window = new SetupWindow()) {
      new InstallerFlow(window).Start();
      Application.Run(window);
    }
  }

  /// <summary>
  /// Returns null when installing may proceed; otherwise returns the text to show the user.
  /// </summary>
  internal static string CheckComputer() {
    // Both variables are joined so ARM64 is found whether this process runs natively or under
    // WOW64, where PROCESSOR_ARCHITEW6432 holds the machine's real architecture.
    string architecture = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? "") + " " +
      (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "");
    if (!Environment.Is64BitOperatingSystem ||
        architecture.IndexOf("ARM64", StringComparison.OrdinalIgnoreCase) >= 0 ||
        Environment.OSVersion.Version.Build < 19045) {
      return "SquadHarbor needs a 64-bit Windows 10 (version 22H2 or newer) or Windows 11 PC "
        + "with an Intel or AMD processor.\n\nThis computer isn't supported, so nothing was installed.";
    }

    // Refuses to continue when the process is elevated.
    using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
      if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
        return "Please close this window and open SquadHarbor Setup again by double-clicking it.\n\n"
          + "(It was opened with \"Run as administrator\". Setup will ask Windows for permission by itself "
          + "when it needs to.)";
      }
    }

    return null;
  }

  internal static string DefaultParent() {
    return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
  }

  internal static string Destination(string parent) {
    return Path.Combine(parent, AppFolder);
  }

  /// <summary>
  /// Treats a folder as installed only when both setup scripts exist under its scripts folder.
  /// </summary>
  internal static bool IsInstalled(string destination) {
    return File.Exists(Path.Combine(destination, "scripts", "setup-windows.ps1")) &&
      File.Exists(Path.Combine(destination, "scripts", "setup-windows-ui.ps1"));
  }

  internal static void Install(string parent, string destination, IProgress<long> progress) {
    // The staging folder sits inside the chosen parent so that Directory.Move stays on one volume.
    string stage = Path.Combine(parent, ".sh-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(stage);
    try {
      string app = Path.Combine(stage, AppFolder);
      using (Stream archive = typeof(Installer).Assembly.GetManifestResourceStream(EmbeddedArchive)) {
      // The length check fails before any hashing is done when the resource is absent or has the
      // wrong size.
      if (archive == null || archive.Length != 35523689L)
        throw new IOException("Setup is missing its included app files. Download a fresh copy of the installer.");
      Verify(archive);
        // Verify read the stream to its end, so it is rewound before ZipArchive reads it.
        archive.Position = 0;
        Extract(archive, stage, app, progress);
      }

      // Checks the extracted tree, not the destination, so nothing reaches the destination unless
      // both scripts and node.exe are present.
      if (!IsInstalled(app) || !File.Exists(Path.Combine(app, ".runtime", "windows-x64", "node.exe")))
        throw new IOException("Setup is missing app or Node.js files. Download a fresh copy of the installer.");

      Directory.Move(app, destination);
      // Extract never reports 100 percent, so the full byte count is reported only here, after the
      // move succeeds.
      progress.Report(89720642L);
    } finally {
      // Runs on success and failure; after a successful move the staging folder holds nothing from
      // the app folder.
      Directory.Delete(stage, true);
    }
  }

  private static void Verify(Stream archive) {
    using (SHA256 sha = SHA256.Create()) {
      string actual = BitConverter.ToString(sha.ComputeHash(archive)).Replace("-", "");
      if (!string.Equals(actual, "33777c7eb323f8356fb4f5d31dd58f3054bc47b4a78f5f9590c1819fcf7cdb4e", StringComparison.OrdinalIgnoreCase))
        throw new IOException("Setup's included app files are damaged. Download a fresh copy of the installer.");
    }
  }

  /// <summary>
  /// Every entry must resolve to a file under stage\squadharbor\. Directory entries have an empty
  /// Name and are rejected. CreateNew makes a duplicate entry path throw.
  /// </summary>
  private static void Extract(Stream input, string stage, string app, IProgress<long> progress) {
    // The trailing separator makes the prefix test match only paths inside the app folder, not a
    // sibling whose name begins with squadharbor.
    string appRoot = Path.GetFullPath(app) + Path.DirectorySeparatorChar;
    byte[] buffer = new byte[262144];
    long total = 0;
    int percent = 0;
    using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, true)) {
      foreach (ZipArchiveEntry entry in archive.Entries) {
        string target = Path.GetFullPath(Path.Combine(stage, entry.FullName));
        if (!target.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase) || entry.Name.Length == 0)
          throw new IOException("Setup contains an invalid app file path.");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using (Stream source = entry.Open())
        using (FileStream output = new FileStream(target, FileMode.CreateNew)) {
          int read;
          while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
            total += read;
            // The running total is checked against the expected size before each write, so the
            // total never passes it.
            if (total > 89720642L)
              throw new IOException("Setup contains more data than expected.");
            output.Write(buffer, 0, read);
            // Reports only when the whole percent goes up and is still below 100. For example, a
            // total of 897207 bytes gives 1, so the first report comes at about 1 percent.
            int next = (int)(100.0 * total / 89720642L);
            if (next > percent && next < 100) {
              progress.Report(total);
              percent = next;
            }
          }
        }
      }
    }
    // Rejects archives whose data ends before the exact expected byte count.
    if (total != 89720642L)
      throw new IOException("Setup contains fewer files than expected.");
  }

  internal static async Task StartSetup(string destination) {
    string setup = Path.Combine(destination, "scripts", "setup-windows.ps1");
    string shell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
    // A fresh random name, in the session-local namespace, is passed to the script so it can
    // signal this event when it is ready.
    string readyName = "Local\\SquadHarbor-Setup-" + Guid.NewGuid().ToString("N");
    using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, readyName))
    using (Process process = Process.Start(new ProcessStartInfo(shell,
      "-STA -NoLogo -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + setup +
      "\" -ReadyEvent \"" + readyName + "\"") { WorkingDirectory = destination, UseShellExecute = false, CreateNoWindow = true })) {
      await Task.Run(delegate {
        // Polling every 100 ms inside Task.Run keeps the UI thread free while waiting.
        while (!ready.WaitOne(100)) {
          // The event is checked once more after the process exits, so a signal set just before
          // exit still counts as success.
          if (process.HasExited && !ready.WaitOne(0))
            throw new IOException("The next step of setup couldn't start.\n\nOpen the \"" + destination +
              "\" folder and double-click setup.cmd to finish.");
        }
      });
    }
  }
}

internal sealed class InstallerFlow {
  private readonly SetupWindow window;
  /// <summary>
  /// Each screen replaces these handlers, so a button's action depends on which screen set it last.
  /// </summary>
  private Action onPrimary;
  private Action onSecondary;
  private string parent = Installer.DefaultParent();

  internal InstallerFlow(SetupWindow window) {
    this.window = window;
    window.PrimaryClicked += delegate { if (onPrimary != null) onPrimary(); };
    window.SecondaryClicked += delegate { if (onSecondary != null) onSecondary(); };
    window.LinkClicked += delegate { ChangeFolder(); };
  }

  internal void Start() {
    string problem = Installer.CheckComputer();
    if (problem != null) {
      ShowError("SquadHarbor can't be installed here", problem, false);
      return;
    }
    ShowWelcome();
  }

  /// <summary>
  /// Redraws the welcome screen for the current parent folder. Whether the destination is already
  /// installed picks the wording; Install always leads to BeginInstall.
  /// </summary>
  private void ShowWelcome() {
    string destination = Installer.Destination(parent);
    window.Busy = false;
    window.Progress = double.NaN;
    if (Installer.IsInstalled(destination)) {
      window.Heading = "SquadHarbor is already on this computer";
      window.Message = "Click Continue to check that everything is ready and finish setting it up.\n\n"
        + "Your game servers and settings will be kept.";
      window.SetButtons("Continue", "Cancel");
    } else {
      window.Heading = "Welcome! Let's set up SquadHarbor.";
      window.Message = "SquadHarbor and a private copy of Node.js are included (" +
        (35523689.0 / 1048576.0).ToString("N1") + " MiB). They use " +
        (89720642.0 / 1048576.0).ToString("N1") + " MiB on disk.\n\n"
        + "If Docker Desktop is needed, setup shows its download size and asks before downloading and installing it.";
      window.SetButtons("Install", "Cancel");
    }
    window.Footnote = "Installs to " + destination;
    window.LinkText = "Change where it installs";
    onPrimary = BeginInstall;
    onSecondary = window.Close;
  }

  private void ChangeFolder() {
    // The folder cannot be changed while an install or check is running.
    if (window.Busy) return;
    using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
      dialog.Description = "Pick a folder. SquadHarbor will be put in a new \"squadharbor\" folder inside it.";
      dialog.SelectedPath = parent;
      if (dialog.ShowDialog(window) == DialogResult.OK) parent = dialog.SelectedPath;
    }
    ShowWelcome();
  }

  /// <summary>
  /// Async void, so every failure must be caught here. The catch turns any exception into an error
  /// screen with Try again.
  /// </summary>
  private async void BeginInstall() {
    string destination = Installer.Destination(parent);
    bool alreadyThere = Installer.IsInstalled(destination);
    // Stops when the destination name is taken by a file, or by a folder that lacks the setup
    // scripts.
    if (!alreadyThere && (Directory.Exists(destination) || File.Exists(destination))) {
      ShowError("Please pick a different place",
        "There's already something named \"squadharbor\" in:\n" + parent +
        "\n\nClick Try again, then use \"Change where it installs\" to pick another folder.", true);
      return;
    }

    window.Busy = true;
    window.SetButtons(null, null);
    window.Footnote = "Please keep your computer on and connected to the internet.";
    window.LinkText = "";
    window.Heading = alreadyThere ? "Checking SquadHarbor..." : "Installing SquadHarbor...";
    window.Message = alreadyThere ? "Checking the existing installation..." : "Checking the bundled files...";
    // A reinstall skips extraction, so only a fresh install shows a numeric progress value.
    window.Progress = alreadyThere ? double.NaN : 0;

    try {
      if (!alreadyThere) {
        // Progress is created on the UI thread, so UpdateProgress runs there even though Install
        // reports from a worker thread.
        IProgress<long> progress = new Progress<long>(UpdateProgress);
        // Copies parent so the worker uses the folder chosen when the install began.
        string folder = parent;
        await Task.Run(delegate { Installer.Install(folder, destination, progress); });
      }
      window.Message = "Opening the helper setup...";
      await Installer.StartSetup(destination);
      window.Finish();
    } catch (Exception exception) {
      // Permission failures get a hint to choose another folder; other errors show their own
      // message.
      string text = exception is UnauthorizedAccessException
        ? "Setup isn't allowed to save files in:\n" + parent +
          "\n\nClick Try again, then use \"Change where it installs\" to pick another folder."
        : exception.Message;
      ShowError("Something went wrong", text, true);
    }
  }

  /// <summary>
  /// Try again returns to the welcome screen; without retry, both buttons close the window.
  /// </summary>
  private void ShowError(string heading, string message, bool canRetry) {
    window.Busy = false;
    window.Progress = double.NaN;
    window.Heading = heading;
    window.Message = message;
    window.Footnote = "";
    window.LinkText = "";
    if (canRetry) {
      window.SetButtons("Try again", "Close");
      onPrimary = ShowWelcome;
    } else {
      window.SetButtons("Close", null);
      onPrimary = window.Close;
    }
    onSecondary = window.Close;
  }

  /// <summary>
  /// Converts the byte count to a fraction of the expected total and to MiB, such as 44860321 bytes
  /// giving 0.5 and 42.8 of 85.6 MiB.
  /// </summary>
  private void UpdateProgress(long bytes) {
    window.Progress = bytes / 89720642.0;
    window.Message = "Unpacking SquadHarbor and Node.js...\n" +
      (bytes / 1048576.0).ToString("N1") + " of " + (89720642.0 / 1048576.0).ToString("N1") + " MiB";
  }
}
