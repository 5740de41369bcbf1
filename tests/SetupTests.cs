/*
 * Tests a type named Setup by calling its non-public static methods through reflection, with
 * helpers for unique temp folders and files of a chosen length. The job tests run the check, the
 * resume-then-verify install and the oversized partial download against the URL in SETUP_DATA_URL.
 * The other tests check how archive entries map into a staging folder and which client folders
 * pass. Every folder a test creates is deleted in a finally block or in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// Setup and its members are internal and private, so the tests reach them by reflection.
static class Subject {
  public const string Build = "0.41.2-local-sim-Windows";
  public const long DataBytes = 4936452908L;

  /// <summary>
  /// Unwraps TargetInvocationException and rethrows the inner exception with its original stack, so
  /// Assert.Throws sees the method's own IOException. The trailing throw only satisfies the
  /// compiler, since Throw never returns.
  /// </summary>
  public static object Call(string name, params object[] args) {
    var method = Type.GetType("Setup, Setup").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
    try { return method.Invoke(null, args); }
    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
  }

  public static string TempFolder() {
    string path = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(path);
    return path;
  }

  /// <summary>
  /// SetLength gives the new file its length without writing any bytes, and CreateNew throws if the
  /// file already exists.
  /// </summary>
  public static void Sparse(string path, long length) {
    using (var file = new FileStream(path, FileMode.CreateNew)) file.SetLength(length);
  }
}

class Reports : IProgress<int> {
  public readonly List<int> Values = new List<int>();
  public void Report(int value) { Values.Add(value); }
}

// The jobs ask the stand-in download server named by SETUP_DATA_URL: run them as
// stubs/download-server dotnet test tests.
public class JobTests {
  [Fact]
  public void CheckAnswersZeroWhenTheArchiveIsThere() {
    Assert.Equal(0, Subject.Call("Main", (object)new[] { "--check" }));
  }

  [Fact]
  public void CheckAnswersOneWithoutADialogWhenTheArchiveIsMissing() {
    string url = Environment.GetEnvironmentVariable("SETUP_DATA_URL");
    // Keeps the URL up to its last slash and swaps the file name, so a/b/game.zip becomes
    // a/b/missing.zip. The variable is process-wide, so the finally block restores it.
    Environment.SetEnvironmentVariable("SETUP_DATA_URL", url.Substring(0, url.LastIndexOf('/') + 1) + "missing.zip");
    try { Assert.Equal(1, Subject.Call("Main", (object)new[] { "--check" })); }
    finally { Environment.SetEnvironmentVariable("SETUP_DATA_URL", url); }
  }

  [Fact]
  public void InstallResumesThenRejectsArchiveThatFailsVerification() {
    string root = Subject.TempFolder(), destination = Path.Combine(root, Subject.Build);
    string archive = Path.Combine(root, "game-data-CD9F01AF6842.part");
    // The partial file is 3145728 bytes short, so (4936452908 - 3145728) / 4936452908 is about
    // 99.94 percent, which fits a first report of 99.
    Subject.Sparse(archive, Subject.DataBytes - 3 * 1048576);
    var progress = new Reports();
    try {
      var e = Assert.Throws<IOException>(() => Subject.Call("Install", root, destination, progress));
      Assert.Contains("Game data verification failed", e.Message);
      // 99 first: the download resumed from the partial file rather than starting again.
      Assert.Equal(new[] { 99, 100, -1 }, progress.Values);
      // A failed verification must leave neither the partial archive nor the destination folder
      // behind.
      Assert.False(File.Exists(archive));
      Assert.False(Directory.Exists(destination));
    } finally { Directory.Delete(root, true); }
  }

  [Fact]
  public void DownloadRefusesPartialFileLongerThanTheArchive() {
    string root = Subject.TempFolder(), archive = Path.Combine(root, "game-data.part");
    // One byte longer than the full archive, a length a resume cannot continue from.
    Subject.Sparse(archive, Subject.DataBytes + 1);
    try {
      var e = Assert.Throws<IOException>(() => Subject.Call("Download", archive, new Reports()));
      Assert.Contains("invalid partial download", e.Message);
    } finally { Directory.Delete(root, true); }
  }
}

public class EntryTargetTests {
  readonly string stage = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "stage"));

  [Fact]
  public void EntryUnderTheBuildFolderMapsInsideTheStage() {
    string expected = Path.Combine(stage, Subject.Build, "Sim", "bin", "node.exe");
    Assert.Equal(expected, Subject.Call("GetEntryTarget", Subject.Build + "/Sim/bin/node.exe", stage));
    Assert.Equal(expected, Subject.Call("GetEntryTarget", Subject.Build + "\\Sim\\bin\\node.exe", stage));
  }

  /// <summary>
  /// Each entry is refused: another top folder, a parent step, a current-folder step, and a name
  /// with a drive prefix.
  /// </summary>
  [Theory]
  [InlineData("Other/SupremeGW.exe")]
  [InlineData(Subject.Build + "/../SupremeGW.exe")]
  [InlineData(Subject.Build + "/./SupremeGW.exe")]
  [InlineData(Subject.Build + "/C:SupremeGW.exe")]
  public void EntryOutsideTheBuildFolderIsRefused(string entry) {
    var e = Assert.Throws<IOException>(() => Subject.Call("GetEntryTarget", entry, stage));
    Assert.Contains("unexpected file path", e.Message);
  }
}

public class CheckClientTests : IDisposable {
  readonly string client = Subject.TempFolder();

  /// <summary>
  /// Makes the four required files, empty, plus a two-line app.info. xUnit builds a new instance
  /// for each test, so each test gets a fresh folder.
  /// </summary>
  public CheckClientTests() {
    Directory.CreateDirectory(Path.Combine(client, "Sim", "bin"));
    Directory.CreateDirectory(Path.Combine(client, "SupremeGW_Data"));
    foreach (string file in new[] { "Start-Global-SIM.cmd", "Start-GlobalSim.ps1", "SupremeGW.exe", "Sim/bin/node.exe" })
      File.WriteAllText(Path.Combine(client, file), "");
    File.WriteAllText(Path.Combine(client, "SupremeGW_Data", "app.info"), "0.41.2\nSupremeGW - Global SIM\n");
  }

  public void Dispose() { Directory.Delete(client, true); }

  [Fact]
  public void CompleteClientPasses() {
    Subject.Call("CheckClient", client);
  }

  [Fact]
  public void ClientMissingAFileIsRefusedNamingIt() {
    File.Delete(Path.Combine(client, "SupremeGW.exe"));
    var e = Assert.Throws<IOException>(() => Subject.Call("CheckClient", client));
    Assert.Contains("SupremeGW.exe", e.Message);
  }

  [Fact]
  public void ClientWithAnotherProfileIsRefused() {
    // Swaps the order of the app.info lines, so the first line no longer holds the build version
    // and CheckClient must refuse the profile.
    File.WriteAllText(Path.Combine(client, "SupremeGW_Data", "app.info"), "SupremeGW - Global SIM\nOther\n");
    var e = Assert.Throws<IOException>(() => Subject.Call("CheckClient", client));
    Assert.Contains("unexpected game profile", e.Message);
  }
}
