/*
 * Downloads a fixed-size archive, resuming any partial download, checks its SHA-256 digest and
 * unpacks it into a per-user folder under local application data, then adds a Start menu shortcut
 * and can start the launcher. Main runs on the UI thread, and RunSetupWindow shows a modal
 * progress dialog while Install runs on a worker thread. Install reports download percentages, or
 * -1 for verifying and -2 for installing, through an IProgress. Install holds an exclusive lock
 * file, extracts into a randomly named staging folder and moves the client into place only after
 * CheckClient passes. With a single --check argument, only a HEAD request compares the advertised
 * size, and errors return 1 without a dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Setup {
  const string Build = "0.41.2-local-sim-Windows";
  const string Title = "SupremeGW Global SIM Setup";
  const string Launcher = "Start-Global-SIM.cmd";
  /// <summary>
  /// Space the unpacked client needs; Download adds it to the archive bytes still missing plus 128
  /// MiB when checking free space.
  /// </summary>
  const long ExpandedBytes = 6304901514L;
  const string DataUrl = "https://downloads.example/Windows-0.41.2-data.zip";
  const string DataSha256 = "CD9F01AF6842DADDA0745A5E5EF657BA7C0EFCA86755821BF34F8948D0B78B2D";
  /// <summary>
  /// Expected archive length; every size check and the Content-Range match compare against it.
  /// </summary>
  const long DataBytes = 4936452908L;

  [STAThread]
  static int Main(string[] args) {
    // These switches let .NET Framework accept paths beyond the legacy length limit, which the
    // \\?\ prefixes from ExtendedPath rely on.
    AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
    AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    try {
      if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("SupremeGW Global SIM requires 64-bit Windows.");
      if (args.Length == 1 && args[0] == "--check") {
        // Only the reported length is compared; a mismatch or a request error lands in the catch
        // and returns 1.
        using (var r = Request("HEAD", 0)) { if (r.ContentLength != DataBytes) throw new IOException("The Windows data is unavailable."); }
        return 0;
      }
      Application.EnableVisualStyles();
      string parent = Path.GetFullPath(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SupremeGW", "GlobalSIM"));
      string destination = Path.Combine(parent, Build);
      // The destination folder is named after Build, so a different build installs beside an
      // earlier one rather than over it.
      if (MessageBox.Show("Download and install SupremeGW Global SIM in this Windows profile?\n\n" + destination, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0;
      Directory.CreateDirectory(parent);
      // The archive, lock file and staging folder all live in parent, so parent must not be a
      // link.
      EnsureOrdinaryDirectory(parent);
      // An existing destination skips the download, but CheckClient still validates it, so a
      // damaged install fails with a message.
      if (!Directory.Exists(destination)) RunSetupWindow(parent, destination);
      CheckClient(destination);
      CreateShortcut(destination);
      if (MessageBox.Show("SupremeGW Global SIM is ready. Start now?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        Process.Start(new ProcessStartInfo(Path.Combine(destination, Launcher)) { WorkingDirectory = destination, UseShellExecute = true });
      return 0;
    } catch (Exception e) {
      if (args.Length != 1 || args[0] != "--check") MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static void RunSetupWindow(string root, string destination) {
    // Exceptions inside the async Shown handler would not reach this method's caller, so they are
    // captured here and rethrown after the dialog closes.
    Exception failure = null;
    using (var progress = new Form { Text = Title, Width = 500, Height = 125, ControlBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen }) {
      var stage = new Label { Text = "Preparing download…", Dock = DockStyle.Top, Height = 35 };
      var bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 19 };
      progress.Controls.Add(stage); progress.Controls.Add(bar);
      // Work starts on Shown so the dialog is visible first; the finally block closes it on
      // success or failure, which ends ShowDialog.
      progress.Shown += async delegate {
        try {
          // Progress is created on the UI thread, so its callback runs there and may touch the
          // label and bar; -1 and -2 switch to a marquee, and 0 to 100 set the bar.
          var update = new Progress<int>(percent => {
            if (percent < 0) { stage.Text = percent == -1 ? "Verifying game data…" : "Installing game files…"; bar.Style = ProgressBarStyle.Marquee; }
            else { stage.Text = "Downloading game data (" + percent + "%)"; bar.Value = percent; }
          });
          await System.Threading.Tasks.Task.Run(() => Install(root, destination, update));
        } catch (Exception e) { failure = e; }
        finally { progress.Close(); }
      };
      progress.ShowDialog();
    }
    if (failure != null) throw failure;
  }

  static void Install(string root, string destination, IProgress<int> progress) {
    // The staging name is ".s" plus the first 8 hex digits of a new GUID.
    string stage = Path.GetFullPath(Path.Combine(root, ".s" + Guid.NewGuid().ToString("N").Substring(0, 8)));
    // Both folders must be direct children of root, so the later Move and recursive Delete stay
    // inside it.
    if (!String.Equals(Path.GetDirectoryName(stage), root, StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetDirectoryName(destination), root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected installation directory.");
    // The first 12 digest digits go into the file name, so a partial file from a different archive
    // is never resumed.
    string archive = Path.Combine(root, "game-data-" + DataSha256.Substring(0, 12) + ".part");
    string lockPath = Path.Combine(root, ".setup.lock");
    // FileShare.None makes a second setup fail to open the lock instead of waiting; destination is
    // rechecked under the lock in case another run finished first.
    using (var guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
      if (Directory.Exists(destination)) return;
      try {
        Download(archive, progress);
        progress.Report(-1);
        // A mismatched archive is deleted so the next run starts from zero instead of resuming bad
        // bytes.
        if (!String.Equals(Digest(archive), DataSha256, StringComparison.OrdinalIgnoreCase)) {
          File.Delete(archive);
          throw new IOException("Game data verification failed. Start the installer again to retry.");
        }
        progress.Report(-2);
        Directory.CreateDirectory(stage);
        using (ZipArchive extract = ZipFile.OpenRead(archive)) {
          // Every entry path is validated before anything is written, so one bad path aborts
          // before extraction starts.
          var entries = extract.Entries.Select(entry => new { Entry = entry, Path = GetEntryTarget(entry.FullName, stage) }).ToArray();
          foreach (var record in entries) {
            string path = ExtendedPath(record.Path);
            // An empty Name marks a directory entry, and it must carry no data.
            if (record.Entry.Name.Length == 0) { if (record.Entry.Length != 0) throw new IOException("The game archive contains an invalid directory entry."); Directory.CreateDirectory(path); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // ExtractToFile does not overwrite, so a duplicate entry throws and aborts the
            // install.
            record.Entry.ExtractToFile(path);
          }
        }
        // The archive must hold a top folder named Build; that folder, not the staging root,
        // becomes destination.
        string extracted = Path.Combine(stage, Build);
        CheckClient(extracted);
        Directory.Move(extracted, destination);
        // The archive is deleted only after the move, so a failed extraction can be retried from
        // the complete local file without downloading again.
        File.Delete(archive);
      } finally { if (Directory.Exists(stage)) { EnsureOrdinaryDirectory(stage); Directory.Delete(ExtendedPath(stage), true); } }
    }
  }

  static HttpWebResponse Request(string method, long offset) {
    // SETUP_DATA_URL overrides the built-in source when set; redirects are not followed.
    var r = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("SETUP_DATA_URL") ?? DataUrl);
    r.Method = method; r.AllowAutoRedirect = false; r.Timeout = 25000; r.ReadWriteTimeout = 60000;
    if (offset > 0) r.AddRange(offset);
    return (HttpWebResponse)r.GetResponse();
  }

  static void Download(string path, IProgress<int> progress) {
    var existing = new FileInfo(path);
    // A partial file that is a link or longer than the archive is rejected rather than reused.
    if (existing.Exists && ((existing.Attributes & FileAttributes.ReparsePoint) != 0 || existing.Length > DataBytes)) throw new IOException("The installer found an invalid partial download.");
    long offset = existing.Exists ? existing.Length : 0;
    // With half the archive already present, the check needs ExpandedBytes plus the other half
    // plus 128 MiB free.
    if (new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace < ExpandedBytes + DataBytes - offset + 128L * 1048576) throw new IOException("Free up about 12 GB on the Windows drive, then try again.");
    // A complete file returns here; Install then checks its digest.
    if (offset == DataBytes) return;
    using (var response = Request("GET", offset)) {
      // A 200 means the range was ignored, so offset resets and the file is recreated. A 206 at
      // offset 100 must say "bytes 100-" followed by DataBytes-1, a slash and DataBytes.
      if (response.StatusCode == HttpStatusCode.OK) offset = 0;
      else if (response.StatusCode != HttpStatusCode.PartialContent || response.Headers["Content-Range"] != "bytes " + offset + "-" + (DataBytes - 1) + "/" + DataBytes) throw new IOException("The server returned an unexpected download range.");
      if (response.ContentLength != DataBytes - offset) throw new IOException("The Windows download size changed.");
      using (Stream input = response.GetResponseStream())
      using (var output = new FileStream(path, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None)) {
        byte[] buffer = new byte[1048576]; int reported = -1, read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
          output.Write(buffer, 0, read);
          // Percent counts the whole file, so a resumed download continues from about its earlier
          // percent; half written reports 50.
          int percent = (int)(output.Length * 100 / DataBytes);
          if (percent != reported) { progress.Report(percent); reported = percent; }
        }
        // A short stream leaves the partial file in place for the next run to resume.
        if (output.Length != DataBytes) throw new IOException("Download interrupted. Reopen setup to resume.");
      }
    }
  }

  static string Digest(string path) {
    // The digest is produced as uppercase hex without dashes, and the caller compares it
    // case-insensitively.
    using (var file = File.OpenRead(path)) using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
  }

  /// <summary>
  /// Backslashes are normalized, and entries are rejected if outside the Build folder, containing
  /// ':', having any "." or ".." segment, or resolving outside root; for example, Build followed by
  /// "/../x" is rejected.
  /// </summary>
  static string GetEntryTarget(string path, string root) {
    string portable = path.Replace('\\', '/');
    string target = Path.GetFullPath(Path.Combine(root, portable.Replace('/', Path.DirectorySeparatorChar)));
    string normal = portable.TrimEnd('/');
    string[] parts = normal.Split('/');
    if (!portable.StartsWith(Build + "/", StringComparison.Ordinal) || portable.IndexOf(':') >= 0 || Array.Exists(parts, segment => segment == ".." || segment == ".") || !target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("The game archive contains an unexpected file path.");
    return target;
  }

  static string ExtendedPath(string path) {
    if (path.StartsWith("\\\\?\\", StringComparison.Ordinal)) return path;
    // A UNC path such as \\server\share becomes \\?\UNC\server\share.
    if (path.StartsWith("\\\\", StringComparison.Ordinal)) return "\\\\?\\UNC\\" + path.Substring(2);
    return "\\\\?\\" + path;
  }

  static void EnsureOrdinaryDirectory(string path) {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("A client folder is a link. Use an ordinary Windows folder.");
  }

  /// <summary>
  /// CheckClient runs on the staged folder before the move and again on destination; after
  /// trimming, app.info must end with a fixed profile line.
  /// </summary>
  static void CheckClient(string path) {
    if (!Directory.Exists(path)) throw new DirectoryNotFoundException("The Windows client folder is missing.");
    EnsureOrdinaryDirectory(path);
    foreach (string file in new[] { Launcher, "Start-GlobalSim.ps1", "SupremeGW.exe", "Sim/bin/node.exe" })
      if (!File.Exists(Path.Combine(path, file))) throw new IOException("Missing client file: " + file);
    string info = File.ReadAllText(Path.Combine(path, "SupremeGW_Data", "app.info")).Trim();
    if (!info.EndsWith("\nSupremeGW - Global SIM", StringComparison.Ordinal)) throw new IOException("The extracted client uses an unexpected game profile.");
  }

  static void CreateShortcut(string destination) {
    string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SupremeGW Global SIM.lnk");
    // WScript.Shell is late-bound through COM, and Save writes the .lnk to the user's Start menu
    // Programs folder.
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    dynamic link = shell.CreateShortcut(shortcutPath);
    link.TargetPath = Path.Combine(destination, Launcher);
    link.WorkingDirectory = destination;
    link.IconLocation = Path.Combine(destination, "SupremeGW.exe");
    link.Save();
  }
}
