/*
 * Drives the updater end to end by calling Program.Main in-process with the options a client would
 * pass, then reading the exit code and the result JSON. Each test builds a fake installation and
 * zip packages under its own temporary root, so tests share no files. Every Run in a test reuses
 * one result file and overwrites it. Install writes files plus a matching manifest, Package builds
 * a consistent full package, and RawPackage together with Manifest let a test craft broken or
 * delta packages.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelvemexUpdater.Tests;

/// <summary>按客户端的方式调用 Program.Main，在临时目录里自建更新包。</summary>
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temp directory; InstallDir, ResultPath and every package
    /// live under it, and Dispose deletes the whole tree recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("melvemex-").FullName;

    private string InstallDir => Path.Combine(_root, "install");

    private string ResultPath => Path.Combine(_root, "out", "result.json");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void FullUpdate_ReplacesAddsAndBacksUpDroppedFiles()
    {
        // The installed manifest lists old.txt, so the updater knows it belongs to version 1.0.
        Install("1.0", ("a.txt", "A1"), ("old.txt", "OLD"));

        // Package 1.1 drops old.txt and adds a nested file, so the test expects one replace, one
        // add and one removal.
        var (code, result) = Run(Package("1.1", ("a.txt", "A2"), ("b/new.txt", "NEW")));

        Assert.Equal(0, code);
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal("1.1", result.GetProperty("version").GetString());
        Assert.Equal("1.0", result.GetProperty("previousVersion").GetString());
        Assert.Equal("A2", Read("a.txt"));
        Assert.Equal("NEW", Read("b/new.txt"));
        Assert.False(File.Exists(Path.Combine(InstallDir, "old.txt")));
        Assert.Equal("1.1", UpdateManifest.TryParse(Read("melvemex-update.json"))!.Version);
        // Exactly one backup folder is expected, named after the previous version plus a dash,
        // holding both the replaced a.txt and the removed old.txt.
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(InstallDir, ".backup")));
        Assert.StartsWith("1.0-", Path.GetFileName(backup));
        Assert.Equal("A1", File.ReadAllText(Path.Combine(backup, "a.txt")));
        Assert.Equal("OLD", File.ReadAllText(Path.Combine(backup, "old.txt")));
    }

    [Fact]
    public void DeltaUpdate_TakesLeftOutFilesFromInstall_OnlyOnItsBaseline()
    {
        Install("1.0", ("a.txt", "A1"), ("keep.txt", "K"));
        // Delta package against baseline 1.0: a.txt is packed, while keep.txt is only listed with
        // the hash of "K" and must come from the installation.
        var delta = RawPackage(Manifest("1.1", "1.0", ("a.txt", "A2", true), ("keep.txt", "K", false)), ("a.txt", "A2"));
        // Same delta but declaring baseline 0.9, which does not match the installed 1.0.
        var otherBase = RawPackage(Manifest("1.1", "0.9", ("a.txt", "A2", true), ("keep.txt", "K", false)), ("a.txt", "A2"));

        // Two failure cases: wrong baseline with keep.txt intact, and the right baseline with
        // keep.txt changed so its hash no longer matches "K". Both must fail with
        // DELTA_NOT_APPLICABLE and leave a.txt at A1.
        foreach (var (package, keep) in new[] { (otherBase, "K"), (delta, "changed") })
        {
            File.WriteAllText(Path.Combine(InstallDir, "keep.txt"), keep);
            var (failedCode, failed) = Run(package);
            Assert.Equal(1, failedCode);
            Assert.Equal("DELTA_NOT_APPLICABLE", failed.GetProperty("code").GetString());
            Assert.Equal("A1", Read("a.txt"));
        }

        // Restoring keep.txt to "K" makes the delta applicable again.
        File.WriteAllText(Path.Combine(InstallDir, "keep.txt"), "K");
        var (code, _) = Run(delta);
        Assert.Equal(0, code);
        Assert.Equal("A2", Read("a.txt"));
        Assert.Equal("K", Read("keep.txt"));
    }

    [Fact]
    public void InstalledVersionNotOlder_SucceedsWithoutReplacing()
    {
        // 1.10 against 1.9 only counts as newer under numeric segment comparison; the update must
        // then succeed with the already-latest message and replace nothing.
        Install("1.10", ("a.txt", "A1"));

        var (code, result) = Run(Package("1.9", ("a.txt", "A2")));

        Assert.Equal(0, code);
        Assert.Equal("已是最新版本 v1.10", result.GetProperty("message").GetString());
        Assert.Equal("A1", Read("a.txt"));
    }

    [Fact]
    public void BadPackage_FailsWithReason_AndLeavesInstallUntouched()
    {
        Install("1.0", ("a.txt", "A1"));
        var notZip = Path.Combine(_root, "not.zip");
        File.WriteAllText(notZip, "not a zip");
        // Each case pairs a package with a substring expected in the failure message. The cases
        // are a missing file, a non-zip, no manifest, bad JSON, an empty version, an empty file
        // list, an entry without sha256, a listed file absent from the zip, a hash mismatch, and
        // paths climbing out with "../" or backslashes.
        var cases = new (string Package, string Reason)[]
        {
            (Path.Combine(_root, "missing.zip"), "更新包不存在"),
            (notZip, "不是有效的 zip"),
            (RawPackage(null, ("a.txt", "A2")), "缺少清单文件"),
            (RawPackage("{not json", ("a.txt", "A2")), "清单解析失败"),
            (RawPackage(Manifest("", null, ("a.txt", "A2", true)), ("a.txt", "A2")), "缺少版本号"),
            (RawPackage("{\"version\":\"1.1\",\"files\":[]}"), "files 为空"),
            (RawPackage("{\"version\":\"1.1\",\"files\":[{\"path\":\"a.txt\"}]}", ("a.txt", "A2")), "缺少 sha256"),
            (RawPackage(Manifest("1.1", null, ("a.txt", "A2", true), ("c.txt", "C", true)), ("a.txt", "A2")), "缺少清单声明的文件"),
            (RawPackage(Manifest("1.1", null, ("a.txt", "A2", true)), ("a.txt", "XX")), "sha256 不匹配"),
            (Package("1.1", ("../x", "X")), "越出目录"),
            (Package("1.1", ("..\\..\\x", "X")), "越出目录"),
        };

        foreach (var (package, reason) in cases)
        {
            var (code, result) = Run(package);
            Assert.Equal(1, code);
            Assert.False(result.GetProperty("success").GetBoolean());
            Assert.Contains(reason, result.GetProperty("message").GetString());
            Assert.Equal("A1", Read("a.txt"));
        }

        // Neither escaping path may have produced a file named x in the staging folder or the
        // install root.
        Assert.False(File.Exists(Path.Combine(InstallDir, ".staging", "x")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "x")));
    }

    [Fact]
    public void FailurePartWay_RollsBackReplacedFiles()
    {
        Install("1.0", ("a.txt", "A1"));

        // 挡路的文件分别让覆盖和升级器自更新暂存中途失败
        foreach (var (blocker, extra) in new[] { ("sub", "sub/c.txt"), (".pending-updater", "bin/MelvemexUpdater.dll") })
        {
            // The blocker is a plain file, so it is left in place for the next loop pass.
            File.WriteAllText(Path.Combine(InstallDir, blocker), "a file where a folder goes");

            var (code, result) = Run(Package("1.1", ("a.txt", "A2"), (extra, "C")));

            Assert.Equal(1, code);
            // Rollback must restore both a.txt and the installed manifest to version 1.0.
            Assert.StartsWith("应用失败已回滚", result.GetProperty("message").GetString());
            Assert.Equal("A1", Read("a.txt"));
            Assert.Equal("1.0", UpdateManifest.TryParse(Read("melvemex-update.json"))!.Version);
        }
    }

    [Fact]
    public void UpdaterOwnFiles_GoToPendingUpdater()
    {
        Install("1.0", ("a.txt", "A1"));

        // The updater's own dll must not land in bin; it goes under .pending-updater, with
        // pending.json listing its manifest path.
        var (code, _) = Run(Package("1.1", ("a.txt", "A2"), ("bin/MelvemexUpdater.dll", "U")));

        Assert.Equal(0, code);
        Assert.False(File.Exists(Path.Combine(InstallDir, "bin", "MelvemexUpdater.dll")));
        Assert.Equal("U", Read(".pending-updater/bin/MelvemexUpdater.dll"));
        Assert.Equal("{\"files\":[\"bin/MelvemexUpdater.dll\"]}", Read(".pending-updater/pending.json"));
    }

    [Fact]
    public void ClientHandshake_WritesMarkers_AndWaitsForClientExit()
    {
        Install("1.0", ("a.txt", "A1"));
        var package = Package("1.1", ("a.txt", "A2"));
        var ready = Path.Combine(_root, "hs", "ready");
        var staged = Path.Combine(_root, "hs", "staged");

        // Waiting on the test's own process can never succeed, so the 1-second wait times out.
        // Both markers must still exist because they are written before the wait, and the
        // installation must be untouched.
        var (code, result) = Run(package, "--pid", Environment.ProcessId.ToString(), "--wait-seconds", "1",
            "--ready-file", ready, "--staged-file", staged);
        Assert.Equal(1, code);
        Assert.Contains("超时", result.GetProperty("message").GetString());
        Assert.Equal("A1", Read("a.txt"));
        Assert.True(File.Exists(ready));
        Assert.True(File.Exists(staged));

        // A child running "sleep 1" exits well within 30 seconds, so Apply runs after it. This
        // requires a sleep executable on the machine.
        using var client = Process.Start("sleep", "1");
        (code, _) = Run(package, "--pid", client.Id.ToString(), "--wait-seconds", "30");
        Assert.Equal(0, code);
        Assert.True(client.HasExited);
        Assert.Equal("A2", Read("a.txt"));
    }

    [Fact]
    public void MissingRequiredOption_PrintsUsageAndExits2()
    {
        // Standard error is captured to check the usage text and restored in finally so later
        // tests still write to the real stream.
        var error = new StringWriter();
        var original = Console.Error;
        Console.SetError(error);
        try
        {
            // Without --result, option parsing is expected to fail and give exit code 2.
            Assert.Equal(2, Program.Main(["--package", "x.zip", "--current-root", InstallDir]));
        }
        finally
        {
            Console.SetError(original);
        }

        Assert.Contains("--result", error.ToString());
        // Main returns before creating the result directory, so no result file may appear.
        Assert.False(File.Exists(ResultPath));
    }

    [Fact]
    public void OldBackups_KeepOnlyTheNewest()
    {
        Install("1.10", ("a.txt", "A1"));
        // An older backup folder already exists; after the update only the new 1.10- backup should
        // remain.
        Directory.CreateDirectory(Path.Combine(InstallDir, ".backup", "1.9-20260101000000"));

        var (code, _) = Run(Package("1.11", ("a.txt", "A2")));

        Assert.Equal(0, code);
        var kept = Assert.Single(Directory.GetDirectories(Path.Combine(InstallDir, ".backup")));
        Assert.StartsWith("1.10-", Path.GetFileName(kept));
    }

    /// <summary>
    /// The extra options are spread after the required ones. The result file is read for every exit
    /// except the usage error, which writes none.
    /// </summary>
    private (int Code, JsonElement Result) Run(string package, params string[] extra)
    {
        var code = Program.Main(
            ["--package", package, "--current-root", InstallDir, "--result", ResultPath, .. extra]);
        return (code, JsonDocument.Parse(File.ReadAllText(ResultPath)).RootElement);
    }

    private string Read(string relativePath) => File.ReadAllText(Path.Combine(InstallDir, relativePath));

    /// <summary>现网安装：写入文件和对应的 melvemex-update.json。</summary>
    private void Install(string version, params (string Path, string Content)[] files)
    {
        // The installed manifest is a full one built from the same files, all marked included and
        // with no baseline.
        foreach (var (path, content) in files.Append(("melvemex-update.json", FullManifest(version, files))))
        {
            var target = Path.Combine(InstallDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, content);
        }
    }

    /// <summary>全量包：清单与 zip 内容一致。</summary>
    private string Package(string version, params (string Path, string Content)[] files)
        => RawPackage(FullManifest(version, files), files);

    private static string FullManifest(string version, (string Path, string Content)[] files)
        => Manifest(version, null, files.Select(f => (f.Path, f.Content, true)).ToArray());

    /// <summary>任意清单（null 表示不放清单）加任意条目的 zip 包。</summary>
    private string RawPackage(string? manifestJson, params (string Path, string Content)[] entries)
    {
        // A GUID name keeps several packages in one test from colliding.
        var path = Path.Combine(_root, Guid.NewGuid() + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // A null manifest leaves melvemex-update.json out entirely; otherwise it is added after
        // the file entries.
        var all = manifestJson == null ? entries : entries.Append(("melvemex-update.json", manifestJson));
        foreach (var (name, content) in all)
        {
            // Disposing the writer closes the entry stream before the next CreateEntry, because a
            // zip in Create mode allows only one open entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(content);
        }

        return path;
    }

    private static string Manifest(
        string version, string? baseVersion, params (string Path, string Content, bool Included)[] files)
    {
        // Names serialize as written, already camelCase. The hash is uppercase hex of the UTF-8
        // bytes and size is their count, e.g. "K" gives size 1. A null baseVersion is written as
        // null.
        return JsonSerializer.Serialize(new
        {
            version,
            baseVersion,
            files = files.Select(f => new
            {
                path = f.Path,
                sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Content))),
                size = Encoding.UTF8.GetByteCount(f.Content),
                included = f.Included
            })
        });
    }
}
