/*
 * Installs an update package from a zip in two phases. Prepare reads and validates the embedded
 * manifest, builds a per-version staging folder, extracts the included entries and checks the
 * SHA-256 of every staged file; for delta packages it first fills that folder from matching files
 * of the current install. Apply compares versions, overwrites the install root file by file while
 * moving replaced and stale originals into a timestamped backup folder, and writes the new
 * manifest last. Prepare's results live in instance fields that Apply reuses, and Apply calls
 * Prepare itself when nothing has been prepared. If any step of the overwrite fails, the backed-up
 * files are restored and the failure is reported through the returned result.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MelvemexUpdater;

/// <summary>
/// One instance carries prepared state from Prepare to Apply, and Apply does not clear it, so a
/// second Apply on the same instance reuses the first prepared manifest and staging folder.
/// </summary>
internal sealed class ApplyEngine
{
    /// <summary>
    /// The staging, backup and pending-updater folders all sit directly under the install root, and
    /// staging holds one subfolder per manifest version.
    /// </summary>
    private const string StagingDirName = ".staging";
    private const string BackupDirName = ".backup";
    private const string PendingUpdaterDirName = ".pending-updater";
    /// <summary>
    /// A manifest path whose file name begins with this text, in any letter case, counts as part of
    /// the updater and is skipped by the overwrite and stale-file passes.
    /// </summary>
    private const string UpdaterFilePrefix = "MelvemexUpdater";

    private readonly UpdateLog _log;

    /// <summary>
    /// Assigned only at the end of a successful Prepare; null tells Apply it must prepare first.
    /// </summary>
    private UpdateManifest? _preparedManifest;
    /// <summary>
    /// Raw manifest text, kept so the installed manifest is written exactly as it was shipped.
    /// </summary>
    private string _preparedManifestJson = string.Empty;
    private string _preparedStagingDir = string.Empty;

    public ApplyEngine(UpdateLog log)
    {
        _log = log;
    }

    /// <summary>最近一次应用所用的清单。</summary>
    public UpdateManifest? LastManifest { get; private set; }

    /// <summary>备应用阶段：读包、校验、暂存。不写安装目录。</summary>
    public void Prepare(ApplyOptions options)
    {
        // ReadManifest throws UpdateException when the package is missing, is not a zip, lacks the
        // manifest entry, or holds text that cannot be parsed.
        var (manifest, manifestJson) = ReadManifest(options.PackagePath);
        var issues = manifest.Validate();
        if (issues.Count > 0)
        {
            throw new UpdateException("更新包清单非法: " + string.Join("；", issues));
        }

        // The version becomes a folder name under .staging, and ResolveUnder rejects a version
        // such as ".." that would land outside it.
        var stagingDir = ResolveUnder(Path.Combine(options.InstallRoot, StagingDirName), manifest.Version);
        // Leftovers from an earlier attempt at the same version are removed so no old file reaches
        // verification; a failed delete is only logged.
        if (Directory.Exists(stagingDir)) TryDeleteDirectory(stagingDir);
        Directory.CreateDirectory(stagingDir);

        // 增量包的未打包文件应取自现网安装目录：先把基线清单里的文件
        // 从现网复制进暂存目录，再用增量包里的文件覆盖。
        if (manifest.IsDelta)
        {
            SeedStagingFromCurrentInstall(options, manifest, stagingDir);
        }

        ExtractToStaging(options.PackagePath, manifest, stagingDir);
        // Every manifest file is verified, including those not in the zip, so a delta package
        // fails here when a file it relies on was not seeded.
        VerifyStaging(stagingDir, manifest);

        // These fields are set only after every check has passed, so a Prepare that throws leaves
        // any earlier prepared state unchanged.
        _preparedManifest = manifest;
        _preparedManifestJson = manifestJson;
        _preparedStagingDir = stagingDir;
    }

    /// <summary>增量包的"基底"文件：现网清单里列明的文件，来自现网安装目录。</summary>
    private void SeedStagingFromCurrentInstall(
        ApplyOptions options, UpdateManifest manifest, string stagingDir)
    {
        // A missing installed manifest and an unparsable one both come back as null here.
        var current = ReadInstalledManifest(options.CurrentRoot);
        if (current == null)
        {
            throw new UpdateException(
                "增量包不适用于当前安装：现网没有版本清单，请改用全量包",
                "DELTA_NOT_APPLICABLE");
        }

        // An empty BaseVersion skips the version test, which leaves the per-file hash check below
        // as the only gate.
        if (!string.IsNullOrEmpty(manifest.BaseVersion)
            && !string.Equals(current.Version, manifest.BaseVersion,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateException(
                $"增量包不适用于当前安装：增量包基线是 v{manifest.BaseVersion}，"
                + $"现网是 v{current.Version}，请改用全量包",
                "DELTA_NOT_APPLICABLE");
        }

        var seeded = 0;
        foreach (var file in current.Files)
        {
            var source = ResolveUnder(options.CurrentRoot, UpdateManifest.ToPlatformPath(file.Path));
            // Listed files that are absent on disk are skipped; if the delta needs one of them,
            // VerifyStaging later reports it as missing.
            if (!File.Exists(source)) continue;

            // 现网文件都必须与基线一致，否则拼出来的目标就不是增量包设计的那个版本。
            if (!string.Equals(ComputeSha256(source), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateException(
                    $"增量包不适用于当前安装：现网文件 {file.Path} 与基线不符，请改用全量包",
                    "DELTA_NOT_APPLICABLE");
            }

            var target = ResolveUnder(stagingDir, UpdateManifest.ToPlatformPath(file.Path));
            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDir)) Directory.CreateDirectory(targetDir);
            File.Copy(source, target, true);
            seeded++;
        }

        _log.Info($"增量包基底：已从现网复制 {seeded} 个文件（现网版本 v{current.Version}）");
    }

    /// <summary>应用阶段主流程。返回结果对象；发生异常时已回滚。</summary>
    public UpdateResult Apply(ApplyOptions options)
    {
        // LogPath is set first so that even an early failure result points at the log.
        var result = new UpdateResult { LogPath = _log.FilePath };

        // The outer catch turns every exception, including those from Prepare, into a failed
        // result, and the code of an UpdateException (for example DELTA_NOT_APPLICABLE) is copied
        // into result.Code.
        try
        {
            var targetRoot = options.InstallRoot;
            var currentRoot = options.CurrentRoot;

            if (_preparedManifest == null)
            {
                Prepare(options);
            }

            var manifest = _preparedManifest!;
            var manifestJson = _preparedManifestJson;
            var stagingDir = _preparedStagingDir;
            result.Version = manifest.Version;
            LastManifest = manifest;

            _log.Info($"清单版本={manifest.Version}，文件数={manifest.Files.Count}，目标根={targetRoot}");

            // ---------- 版本判定 ----------
            var oldManifest = ReadInstalledManifest(currentRoot);
            result.PreviousVersion = oldManifest?.Version ?? "";
            // An installed version equal to or newer than the package version ends in success
            // without touching any files; for example, installed 1.10 against package 1.9 compares
            // 10 > 9 and skips. With no installed manifest or version, this check does not stop
            // the update.
            if (oldManifest != null
                && !string.IsNullOrEmpty(oldManifest.Version)
                && CompareVersion(oldManifest.Version, manifest.Version) >= 0)
            {
                _log.Info($"现网版本 {oldManifest.Version} 已 >= 目标版本 {manifest.Version}，跳过应用");
                result.Success = true;
                result.Message = "已是最新版本 v" + oldManifest.Version;
                return result;
            }

            // ---------- 覆盖安装（带备份回滚） ----------
            var backupDir = Path.Combine(
                targetRoot, BackupDirName, $"{Sanitize(oldManifest?.Version ?? "unknown")}-{DateTime.Now:yyyyMMddHHmmss}");

            // Manifest path text is matched case-insensitively, and the stale-file pass uses this
            // set to decide which old entries are gone.
            var newPaths = new HashSet<string>(
                manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

            // The backup folder name is the sanitized old version, a dash and a local
            // yyyyMMddHHmmss stamp. The applied and deleted lists record, in order, each path
            // whose original was moved into that folder, and a path is added only after its move
            // succeeds, because Rollback walks exactly these lists.
            var applied = new List<string>();
            var deleted = new List<string>();
            // Files are overwritten before stale ones are removed, and the installed manifest is
            // written last, so a failure at any earlier step leaves the old manifest in place for
            // the next run.
            try
            {
                ApplyFiles(stagingDir, targetRoot, backupDir, manifest, applied);
                MoveStaleFilesToBackup(targetRoot, backupDir, oldManifest, newPaths, deleted);
                StageUpdaterSelfUpdate(stagingDir, targetRoot, manifest);
                WriteInstalledManifest(targetRoot, manifestJson);
            }
            catch (Exception ex)
            {
                _log.Error("应用阶段失败，开始回滚", ex);
                // Processes running from the install root are looked up only for diagnostics,
                // before rollback, and their names are added to the error message.
                var lockers = FindProcessesUnderRoot(targetRoot);
                if (lockers.Count > 0)
                {
                    _log.Warn("占用安装目录的进程: " + string.Join("、", lockers));
                }

                Rollback(backupDir, targetRoot, applied, deleted);
                var hint = lockers.Count > 0
                    ? ex.Message + "（可能有进程正在占用安装目录：" + string.Join("、", lockers) + "）"
                    : ex.Message;
                throw new UpdateException("应用失败已回滚: " + hint, ex);
            }

            // Cleanup runs only after success. The staging folder for this version is kept, and
            // only the newest backup folder survives.
            CleanupStaging(targetRoot, manifest.Version);
            CleanupOldBackups(targetRoot);

            result.Success = true;
            result.Message = "已升级到 v" + manifest.Version;
            _log.Info(result.Message);
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Code = (ex as UpdateException)?.Code;
            _log.Error("升级失败", ex);
            return result;
        }
    }

    /// <summary>读取包内清单，同时给出原始 JSON（写入目标目录用）。</summary>
    private (UpdateManifest manifest, string manifestJson) ReadManifest(string packagePath)
    {
        if (!File.Exists(packagePath))
        {
            throw new UpdateException("更新包不存在: " + packagePath);
        }

        try
        {
            // A corrupt archive raises InvalidDataException, which is rewrapped below; an
            // UpdateException thrown inside passes through unchanged because it is not caught
            // here.
            using var zip = ZipFile.OpenRead(packagePath);
            var entry = zip.GetEntry("melvemex-update.json");
            if (entry == null)
            {
                throw new UpdateException("更新包缺少清单文件 melvemex-update.json");
            }

            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            var json = reader.ReadToEnd();
            var manifest = UpdateManifest.TryParse(json);
            if (manifest == null)
            {
                throw new UpdateException("更新包清单解析失败: melvemex-update.json");
            }

            return (manifest, json);
        }
        catch (InvalidDataException ex)
        {
            throw new UpdateException("更新包不是有效的 zip: " + ex.Message, ex);
        }
    }

    /// <summary>按清单抽取 included 文件到暂存目录。</summary>
    private void ExtractToStaging(string packagePath, UpdateManifest manifest, string stagingDir)
    {
        Directory.CreateDirectory(stagingDir);

        using var zip = ZipFile.OpenRead(packagePath);
        foreach (var file in manifest.Files)
        {
            // Files not marked Included are expected to be in staging already from seeding.
            if (!file.Included) continue;

            // The entry is looked up by the manifest path exactly as written, while the file is
            // written to the platform form of that path.
            var entry = zip.GetEntry(file.Path);
            if (entry == null)
            {
                throw new UpdateException("更新包缺少清单声明的文件: " + file.Path);
            }

            var target = ResolveUnder(stagingDir, UpdateManifest.ToPlatformPath(file.Path));
            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDir)) Directory.CreateDirectory(targetDir);

            using var input = entry.Open();
            // FileMode.Create truncates any seeded copy at the same path, so the packaged version
            // wins.
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }

        _log.Info("暂存完成: " + stagingDir);
    }

    /// <summary>逐个文件校验 sha256，不一致则中止。</summary>
    private void VerifyStaging(string stagingDir, UpdateManifest manifest)
    {
        foreach (var file in manifest.Files)
        {
            var path = ResolveUnder(stagingDir, UpdateManifest.ToPlatformPath(file.Path));
            if (!File.Exists(path))
            {
                throw new UpdateException("暂存文件缺失: " + file.Path);
            }

            var actual = ComputeSha256(path);
            // The comparison ignores case because ComputeSha256 returns lowercase hex while the
            // manifest may use either case.
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateException("文件校验失败（sha256 不匹配）: " + file.Path);
            }

            // A Size of zero or less disables the length check; the hash check above still
            // applies.
            if (file.Size > 0 && new FileInfo(path).Length != file.Size)
            {
                throw new UpdateException("文件校验失败（大小不匹配）: " + file.Path);
            }
        }

        _log.Info($"校验通过: {manifest.Files.Count} 个文件 sha256 全部匹配");
    }

    /// <summary>把暂存文件覆盖到安装目录；同名文件先备份原文件，可逐个回滚。</summary>
    private void ApplyFiles(
        string stagingDir, string targetRoot, string backupDir, UpdateManifest manifest,
        List<string> applied)
    {
        foreach (var file in manifest.Files)
        {
            // Updater files stay in staging and reach the install root only through
            // StageUpdaterSelfUpdate.
            if (IsUpdaterOwnFile(file.Path)) continue; // 升级器文件走自更新流程

            var staged = ResolveUnder(stagingDir, UpdateManifest.ToPlatformPath(file.Path));
            var target = ResolveUnder(targetRoot, UpdateManifest.ToPlatformPath(file.Path));

            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDir)) Directory.CreateDirectory(targetDir);
            // The backup path mirrors the relative path inside backupDir, so Rollback can rebuild
            // it from the path alone.
            var backup = ResolveUnder(backupDir, UpdateManifest.ToPlatformPath(file.Path));

            ReplaceFile(staged, target, backup);
            // The path is recorded only after ReplaceFile returns; a throw leaves it out of the
            // list.
            applied.Add(file.Path);
        }

        _log.Info($"已覆盖 {applied.Count} 个文件");
    }

    /// <summary>老清单里有、新清单里没有的文件，备份到 .backup，从安装目录移除。</summary>
    private void MoveStaleFilesToBackup(
        string targetRoot, string backupDir, UpdateManifest? oldManifest,
        HashSet<string> newPaths, List<string> deleted)
    {
        if (oldManifest == null)
        {
            _log.Info("无旧清单，跳过陈旧文件清理");
            return;
        }

        foreach (var file in oldManifest.Files)
        {
            // Paths still in the new manifest were handled by ApplyFiles, and updater files are
            // left to the self-update flow.
            if (newPaths.Contains(file.Path)) continue;
            if (IsUpdaterOwnFile(file.Path)) continue;

            var target = ResolveUnder(targetRoot, UpdateManifest.ToPlatformPath(file.Path));
            if (!File.Exists(target)) continue;

            var backup = ResolveUnder(backupDir, UpdateManifest.ToPlatformPath(file.Path));
            var backupDirForFile = Path.GetDirectoryName(backup);
            if (!string.IsNullOrEmpty(backupDirForFile)) Directory.CreateDirectory(backupDirForFile);
            // An existing backup at the same path is deleted first because File.Move(string,
            // string) throws when the destination exists.
            if (File.Exists(backup)) File.Delete(backup);

            File.Move(target, backup);
            deleted.Add(file.Path);
        }

        if (deleted.Count > 0)
        {
            _log.Info($"已清理 {deleted.Count} 个陈旧文件");
        }
    }

    /// <summary>写安装目录的版本清单（用原始 JSON）。</summary>
    private void WriteInstalledManifest(string targetRoot, string manifestJson)
    {
        var target = Path.Combine(targetRoot, "melvemex-update.json");
        // UTF8Encoding(false) writes the text without a byte-order mark.
        File.WriteAllText(target, manifestJson, new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns null for a missing file, an unreadable file, or text that TryParse rejects; callers
    /// treat all three as no installed version.
    /// </summary>
    private UpdateManifest? ReadInstalledManifest(string currentRoot)
    {
        var path = Path.Combine(currentRoot, "melvemex-update.json");
        try
        {
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            return UpdateManifest.TryParse(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>升级器自己的文件不在主流程里写，而是暂存后替换。</summary>
    private void StageUpdaterSelfUpdate(string stagingDir, string targetRoot, UpdateManifest manifest)
    {
        var updaterFiles = manifest.Files
            .Where(f => IsUpdaterOwnFile(f.Path))
            .ToList();

        if (updaterFiles.Count == 0)
        {
            return;
        }

        var pendingDir = Path.Combine(targetRoot, PendingUpdaterDirName);
        // Any pending set from an earlier run is discarded so the marker lists only this update's
        // files.
        TryDeleteDirectory(pendingDir);

        foreach (var file in updaterFiles)
        {
            var staged = ResolveUnder(stagingDir, UpdateManifest.ToPlatformPath(file.Path));
            // A missing staged file is skipped here, but the marker is still built from the full
            // manifest list.
            if (!File.Exists(staged)) continue;

            var target = ResolveUnder(pendingDir, UpdateManifest.ToPlatformPath(file.Path));
            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDir)) Directory.CreateDirectory(targetDir);
            File.Copy(staged, target, true);
        }

        // The marker is built by hand with forward-slash paths; for example,
        // sub\MelvemexUpdater.dll is written as "sub/MelvemexUpdater.dll" inside {"files":[...]}.
        var markerPath = Path.Combine(pendingDir, "pending.json");
        File.WriteAllText(
            markerPath,
            "{\"files\":[" + string.Join(",", updaterFiles.Select(f => "\"" + f.Path.Replace("\\", "/") + "\"")) + "]}",
            new UTF8Encoding(false));

        _log.Info($"升级器自更新待替换: {updaterFiles.Count} 个文件 → {pendingDir}");
    }

    /// <summary>回滚：把 .backup 里的文件覆盖回安装目录。</summary>
    private void Rollback(
        string backupDir, string targetRoot, List<string> applied, List<string> deleted)
    {
        var restored = 0;

        // Applied paths get their originals back from File.Replace's backup, and deleted paths are
        // moved back; a path with no backup, such as a newly added file, is skipped and stays in
        // place.
        foreach (var path in applied.Concat(deleted))
        {
            var backup = Path.Combine(backupDir, UpdateManifest.ToPlatformPath(path));
            if (!File.Exists(backup)) continue;

            var target = Path.Combine(targetRoot, UpdateManifest.ToPlatformPath(path));
            try
            {
                Restore(backup, target);
                restored++;
            }
            catch (Exception ex)
            {
                // Each file is restored on its own: a failure is logged and the loop goes on with
                // the rest.
                _log.Error("回滚失败: " + path, ex);
            }
        }

        _log.Info($"回滚完成，恢复 {restored} 个文件");
    }

    /// <summary>
    /// 找出主模块位于 installRoot 目录下的进程名。
    /// </summary>
    internal static List<string> FindProcessesUnderRoot(string installRoot)
    {
        // Returns distinct process names, compared case-insensitively, or an empty list if
        // enumeration itself fails.
        var result = new List<string>();
        try
        {
            var canonical = Path.GetFullPath(installRoot);
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // Reading MainModule can throw for processes this account cannot inspect; the
                    // inner catch skips those.
                    var path = proc.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path)) continue;
                    if (!path.StartsWith(canonical, StringComparison.OrdinalIgnoreCase)) continue;
                    var name = proc.ProcessName;
                    if (!result.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Add(name);
                    }
                }
                catch
                {
                    // 跳过无权限访问的进程
                }
                finally
                {
                    // Each Process object is disposed whether or not it matched.
                    proc.Dispose();
                }
            }
        }
        catch
        {
        }

        return result;
    }

    private static void Restore(string backup, string target)
    {
        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The target is deleted first because File.Move would not overwrite it.
        if (File.Exists(target)) File.Delete(target);
        File.Move(backup, target);
    }

    /// <summary>
    /// 把 staged 的文件替换到 target；如果 target 已存在且 backup 非空，target 被自动备份到 backup。
    /// 最多尝试 maxAttempts 次，遇到 IO/权限异常时间隔 300ms 重试，
    /// 给后台索引/杀软的瞬时锁留出释放窗口。
    /// </summary>
    internal static void ReplaceFile(string staged, string target, string? backup = null, int maxAttempts = 10)
    {
        // With the default of 10 attempts, up to nine IO or access failures are absorbed with a
        // 300 ms pause each (2.7 s in total); the tenth failure propagates because the filter no
        // longer matches.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                if (File.Exists(target))
                {
                    if (!string.IsNullOrEmpty(backup))
                    {
                        var backupDir = Path.GetDirectoryName(backup);
                        if (!string.IsNullOrEmpty(backupDir)) Directory.CreateDirectory(backupDir);
                        if (File.Exists(backup)) File.Delete(backup);
                        // File.Replace moves the target to backup and the staged file into target
                        // in one call; the final true ignores metadata merge errors.
                        File.Replace(staged, target, backup, true);
                    }
                    else
                    {
                        File.Replace(staged, target, null, true);
                    }
                }
                else
                {
                    // A new file is moved rather than copied, so the staged copy is consumed in
                    // both branches.
                    File.Move(staged, target);
                }
                return; // 成功
            }
            catch (Exception ex) when (
                (ex is IOException || ex is UnauthorizedAccessException) && attempt < maxAttempts)
            {
                Thread.Sleep(300);
            }
        }

        // maxAttempts 不大于 0 时直接执行一次替换
        if (File.Exists(target))
        {
            if (!string.IsNullOrEmpty(backup))
            {
                var backupDir = Path.GetDirectoryName(backup);
                if (!string.IsNullOrEmpty(backupDir)) Directory.CreateDirectory(backupDir);
                if (File.Exists(backup)) File.Delete(backup);
                File.Replace(staged, target, backup, true);
            }
            else
            {
                File.Replace(staged, target, null, true);
            }
        }
        else
        {
            File.Move(staged, target);
        }
    }

    /// <summary>
    /// Returns lowercase hex, 64 characters for the 32-byte hash.
    /// </summary>
    internal static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Only the last path segment is tested, after backslashes become slashes, so
    /// bin\MelvemexUpdater.dll matches while MelvemexUpdater/app.dll does not.
    /// </summary>
    internal static bool IsUpdaterOwnFile(string relativePath)
    {
        return Path.GetFileName(relativePath.Replace('\\', '/'))
            .StartsWith(UpdaterFilePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>逐段比较纯数字版本号。左边大返回正数，相等返回 0，右边大返回负数。</summary>
    internal static int CompareVersion(string left, string right)
    {
        // Missing or non-numeric segments count as 0, so "1.2" equals "1.2.0" and "1.2-beta"
        // compares like "1.0".
        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        var length = Math.Max(leftParts.Length, rightParts.Length);

        for (var i = 0; i < length; i++)
        {
            var lv = i < leftParts.Length && int.TryParse(leftParts[i], out var l) ? l : 0;
            var rv = i < rightParts.Length && int.TryParse(rightParts[i], out var r) ? r : 0;
            if (lv != rv) return lv.CompareTo(rv);
        }

        return 0;
    }

    /// <summary>把相对路径拼到 root 下，结果必须仍位于 root 之内。</summary>
    private static string ResolveUnder(string root, string relativePath)
    {
        // Both paths are normalized by GetFullPath so that ".." segments and rooted inputs resolve
        // before the prefix test. The added separator stops a sibling such as root2 from passing
        // as inside root; for example, root C:\app with "..\x" gives C:\x and throws.
        var baseFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(baseFull, relativePath));
        var prefix = Path.EndsInDirectorySeparator(baseFull)
            ? baseFull
            : baseFull + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateException("更新包清单包含越出目录的路径: " + relativePath);
        }

        return full;
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', and "unknown" is used when
    /// nothing is left; for example, "1/2" becomes "1_2".
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return cleaned.Length > 0 ? cleaned : "unknown";
    }

    /// <summary>
    /// Deletes every staging subfolder except the one named keepVersion, compared
    /// case-insensitively.
    /// </summary>
    private void CleanupStaging(string targetRoot, string keepVersion)
    {
        var stagingRoot = Path.Combine(targetRoot, StagingDirName);
        if (!Directory.Exists(stagingRoot)) return;

        foreach (var dir in Directory.EnumerateDirectories(stagingRoot))
        {
            if (!string.Equals(Path.GetFileName(dir), keepVersion, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteDirectory(dir);
            }
        }
    }

    private void CleanupOldBackups(string targetRoot)
    {
        var backupRoot = Path.Combine(targetRoot, BackupDirName);
        if (!Directory.Exists(backupRoot)) return;

        // The sort key is the text after the last dash. Because the stamp is fixed-width digits,
        // string order matches time order, and a dash inside the version does not move the key.
        // Skip(1) then keeps only the newest folder.
        var dirs = Directory.EnumerateDirectories(backupRoot)
            .OrderByDescending(d => d[(d.LastIndexOf('-') + 1)..]) // 名字带时间戳，倒序即最新
            .ToList();

        foreach (var dir in dirs.Skip(1))
        {
            TryDeleteDirectory(dir);
        }
    }

    /// <summary>
    /// Failures are logged rather than thrown, so a cleanup problem does not turn a finished update
    /// into a failure.
    /// </summary>
    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception ex)
        {
            _log.Warn("删除目录失败 " + path + ": " + ex.Message);
        }
    }
}
