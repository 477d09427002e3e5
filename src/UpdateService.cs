/*
 * Checks a JSON version manifest on a server, compares it with the running version and, if the
 * user agrees, replaces the program. The portable route downloads a new executable, renames the
 * running one aside, moves the new file into its place and relaunches it with a marker argument.
 * The installed route downloads a setup program and runs it silently before shutting down. Both
 * routes download through one routine that enforces a three-minute limit and checks size and
 * SHA-256 against the manifest, and they share one static flag that keeps two update runs from
 * overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace Imiji
{
    // 프로그램 안에서 새 버전 확인 → 한 번에 내려받기 → 바꾸고 다시 시작 (무설치판)
    // - 설치판(Inno setup)은 설치 파일만 조용히 받아 실행
    internal static class UpdateService
    {
        public const string LatestUrl = "https://imiji.example/latest.json";
        public const string DownloadUrl = "https://imiji.example/imiji.exe";
        public const string SetupUrl = "https://imiji.example/imiji_setup.exe";
        public const string PageUrl = "https://vendor.example/imiji/";

        /// <summary>
        /// Only the portable route passes this to the relaunched executable; the silent setup route
        /// starts without it.
        /// </summary>
        public const string UpdatedArg = "--updated"; // 방금 새 버전으로 바꾸고 켜졌음을 알리는 표식

        /// <summary>
        /// Set at the start of both update routines and cleared in their finally blocks, so
        /// repeated clicks during a download return at once.
        /// </summary>
        private static bool _running;

        // 켜질 때(조용히): 새 버전이 있으면 알림만
        public static async Task AutoCheckAsync(Window owner, Func<bool> isBusy)
        {
            // Null covers an unreachable server, an 8-second timeout, unreadable JSON or a missing
            // version, and the startup check stays silent in every one of these cases.
            LatestInfo latest = await FetchLatestAsync(8000);
            if (latest == null || !IsNewer(latest.Version)) return;
            // Checked after the fetch rather than before, because the fetch can take several
            // seconds and work may have started in the meantime.
            if (isBusy()) return; // 사진을 다루는 중에는 화면을 건드리지 않는다
            OfferUpdate(owner, latest);
        }

        // 버전 알약을 눌렀을 때: 확인하러 가므로 멈춰서 기다림
        public static async Task ManualCheckAsync(Window owner, Func<bool> isBusy)
        {
            if (_running) return;

            // The finally block restores the cursor even if the await throws, so the wait cursor
            // cannot stick.
            Mouse.OverrideCursor = Cursors.Wait;
            LatestInfo latest;
            try { latest = await FetchLatestAsync(10000); }
            finally { Mouse.OverrideCursor = null; }

            // Here null is reported to the user, unlike the silent startup check, with an offer to
            // open the download page.
            if (latest == null)
            {
                if (MessageDialog.Ask(
                        owner,
                        "새 버전을 확인하지 못했습니다",
                        "업데이트 서버(imiji.example)에 연결하지 못했습니다.\n" +
                        "인터넷 연결이나 기관 네트워크 차단 여부를 확인해 주세요.\n\n" +
                        "새 버전은 홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                {
                    AppInfo.OpenUrl(PageUrl);
                }
                return;
            }

            // IsNewer also returns false when either version string fails to parse, so an
            // unparsable manifest version is reported as "up to date".
            if (IsNewer(latest.Version))
            {
                if (isBusy())
                {
                    // 사진을 다루는 도중에는 교체하지 않는다
                    MessageDialog.Show(owner, "새 버전이 있습니다",
                        "새 버전 " + latest.Version + IGa(latest.Version) + " 있습니다.\n" +
                        "지금은 작업이 진행 중이라 업데이트할 수 없습니다. " +
                        "작업이 끝난 뒤 버전 알약을 다시 눌러 주세요.");
                    return;
                }
                OfferUpdate(owner, latest);
            }
            else
            {
                // The particle follows the last character, e.g. 1.2.0 gives "이" and 1.2.5 gives
                // "가".
                MessageDialog.Show(owner, "최신 버전입니다",
                    "지금 버전 " + AppInfo.Version + IGa(AppInfo.Version) + " 최신입니다." +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "\n(최근 배포일 " + latest.Date + ")") +
                    "\n\n프로그램을 켤 때마다 새 버전을 자동으로 확인합니다.");
            }
        }

        // 예전 판(.old.exe) 정리 + 설치판 레지스트리 버전 맞추기
        public static void AfterUpdate(Window owner)
        {
            // For a running app.exe this is app.old.exe in the same folder, the name the portable
            // route renamed the previous executable to.
            string oldFile = Path.Combine(Path.GetDirectoryName(CurrentExePath()), OldExeName());
            TryDeleteDir(SetupTempDir); // 설치판 방식으로 받아 둔 설치 파일 정리

            bool deleted = false;
            // Up to 10 tries with a 300 ms pause each, about three seconds in all, because the
            // previous process may still hold the file while it exits.
            for (int i = 0; i < 10 && File.Exists(oldFile); i++)
            {
                try { File.Delete(oldFile); deleted = true; }
                catch { System.Threading.Thread.Sleep(300); }
            }

            if (AppInfo.IsInstalled)
            {
                try
                {
                    const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" +
                                       "{5D8561A8-A88B-43D0-B625-2D4ED9C6A2EA}_is1";
                    // Opened writable; if the uninstall entry is absent the value is simply not
                    // written.
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(key, true))
                        if (rk != null) rk.SetValue("DisplayVersion", AppInfo.Version);
                }
                catch { /* 제거 목록 표시가 잠깐 옛 번호여도 괜찮다 */ }
            }

            // The warning about the old file appears only when a deletion failed and the file
            // still exists.
            MessageDialog.Show(owner, "업데이트했습니다",
                "imiji을(를) " + AppInfo.Version + EuroRo(AppInfo.Version) + " 업데이트했습니다." +
                (deleted || !File.Exists(oldFile)
                    ? ""
                    : "\n\n예전 파일 " + OldExeName() + "을(를) 지우지 못했습니다. 필요 없으면 직접 지워 주세요."));
        }

        // 새 버전 안내 + 선택
        private static void OfferUpdate(Window owner, LatestInfo latest)
        {
            if (!MessageDialog.Ask(
                    owner,
                    "새 버전이 있습니다",
                    "지금 " + AppInfo.Version + "  →  새 버전 " + latest.Version +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "  (" + latest.Date + ")") +
                    "\n\n[지금 업데이트]를 누르면 새 파일을 받아 바꾼 뒤 프로그램을 다시 시작합니다.",
                    "지금 업데이트", "나중에"))
                return;

            // 설치판(Inno setup)은 설치 파일로 처리
            if (AppInfo.IsInstalled && !string.IsNullOrEmpty(latest.SetupSha256))
            {
                RunSetupUpdateAsync(owner, latest);
                return;
            }
            RunUpdateAsync(owner, latest);
        }

        private static async Task RunUpdateAsync(Window owner, LatestInfo latest)
        {
            if (_running) return;
            _running = true;

            string exe = CurrentExePath();
            string dir = Path.GetDirectoryName(exe);
            // Downloading into the program's own folder keeps both moves below as renames within
            // one volume.
            string newFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            string oldFile = Path.Combine(dir, OldExeName());

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // 1) 새 파일을 한 번에 조용히 내려받기
                await DownloadVerifiedAsync(
                    DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""),
                    newFile, latest.Size, latest.Sha256);

                // 2) 현재 파일을 옆으로 옮기고 새 파일을 그 자리에 놓기
                TryDelete(oldFile);
                // Windows lets a running executable be renamed but not overwritten, so the current
                // file is moved aside before the new one takes its place.
                File.Move(exe, oldFile);
                try
                {
                    File.Move(newFile, exe);
                }
                catch
                {
                    // 원위치 (다시 시작할 수 있게 한다)
                    try { File.Move(oldFile, exe); } catch { }
                    // If putting back the old file also fails, the original error is still
                    // rethrown and reported below.
                    throw;
                }

                // 3) 새 파일을 다시 켜고 이 창 닫기
                Process.Start(new ProcessStartInfo(exe, UpdatedArg)
                {
                    UseShellExecute = true,
                    WorkingDirectory = dir
                });
                Mouse.OverrideCursor = null;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                // Removes a partial or rejected download so the next attempt starts from nothing.
                TryDelete(newFile);
                if (MessageDialog.Ask(
                        owner,
                        "업데이트하지 못했습니다",
                        "원인: " + ex.Message + "\n\n" +
                        "지금 쓰던 버전은 그대로입니다.\n" +
                        "홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                {
                    AppInfo.OpenUrl(PageUrl);
                }
            }
            finally
            {
                _running = false;
            }
        }

        // ---------- 설치판: 설치 파일 받기 → 검사 → 조용히 실행 ----------

        // 이 PC의 임시 폴더에 설치 파일을 놓는다
        private static string SetupTempDir
        {
            // A fixed folder under the user's temp path, removed on failure here and also by
            // AfterUpdate on the next start.
            get { return Path.Combine(Path.GetTempPath(), "imiji-update"); }
        }

        private static async Task RunSetupUpdateAsync(Window owner, LatestInfo latest)
        {
            if (_running) return;
            _running = true;

            // 임시 폴더를 만들고 설치 파일 하나만 놓는다
            string setup = Path.Combine(SetupTempDir, "imiji_setup.exe");

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Directory.CreateDirectory(SetupTempDir);
                await DownloadVerifiedAsync(
                    SetupUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""),
                    setup, latest.SetupSize, latest.SetupSha256);

                // 조용한 설치를 시작하고 이 창을 닫는다
                Process.Start(new ProcessStartInfo(setup,
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
                {
                    UseShellExecute = true
                });
                Mouse.OverrideCursor = null;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                TryDeleteDir(SetupTempDir);
                if (MessageDialog.Ask(
                        owner, "업데이트하지 못했습니다",
                        "원인: " + ex.Message + "\n\n" +
                        "지금 쓰던 버전은 그대로입니다.\n" +
                        "홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
            }
            finally
            {
                _running = false;
            }
        }

        // 업데이터가 받는 모든 파일을 같은 기준으로 받는다 — 제한 시간(3분) + 크기·해시(SHA-256) 검사
        private static async Task DownloadVerifiedAsync(string url, string dest, long size, string sha)
        {
            // Clears a leftover file from an earlier attempt before downloading over it.
            TryDelete(dest);
            using (var wc = new WebClient())
            {
                Task dl = wc.DownloadFileTaskAsync(new Uri(url), dest);
                // Races the download against a 180000 ms (three-minute) delay; if the delay wins,
                // the request is cancelled and a timeout is raised.
                if (await Task.WhenAny(dl, Task.Delay(180000)) != dl)
                {
                    wc.CancelAsync();
                    throw new TimeoutException("3분 안에 내려받지 못했습니다.");
                }
                // Awaited again so a download error is rethrown here rather than lost.
                await dl;
            }

            FileInfo fi = new FileInfo(dest);
            // A size of 0 or less, which is what a missing manifest field yields, skips this
            // check.
            if (size > 0 && fi.Length != size)
                throw new InvalidDataException("받은 파일(" + Path.GetFileName(dest) + ") 크기가 다릅니다. (받음 " + fi.Length +
                                               " / 정상 " + size + ")");
            // An empty hash skips the check; the comparison ignores case, while Sha256Of produces
            // lowercase hex.
            if (!string.IsNullOrEmpty(sha) &&
                !string.Equals(Sha256Of(dest), sha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("받은 파일(" + Path.GetFileName(dest) + ")의 확인값(SHA-256)이 맞지 않습니다. 파일이 깨졌을 수 있습니다.");
        }

        // 아이콘 폴더가 없는 설치판 — 같은 버전의 설치 파일로 한 번 더 깐다
        public static async Task<bool> RepairInstallAsync(Window owner)
        {
            // Returns true only when a reinstall was actually started.
            if (!AppInfo.IsInstalled) return false;
            string exeDir = Path.GetDirectoryName(CurrentExePath());
            // 아이콘 폴더가 이미 있으면 다시 깔 필요가 없다
            if (Directory.Exists(Path.Combine(exeDir, "icons"))) return false;

            // 서버의 최신 버전이 지금 버전과 같을 때만 다시 깐다
            LatestInfo latest = null;
            try { latest = await FetchLatestAsync(8000); } catch { }
            // Reinstalls only when the server offers the very same version with a setup hash, so
            // this never turns into an upgrade.
            if (latest == null || string.IsNullOrEmpty(latest.SetupSha256) ||
                latest.Version != AppInfo.Version)
                return false;

            MessageDialog.Show(owner, "설치를 한 번 더 합니다",
                "사진 파일마다 아이콘을 따로 보여 주려고, 같은 버전의 설치 파일로 한 번 더 설치합니다.\n" +
                "[확인]을 누르면 몇 초 동안 닫혔다가 다시 켜집니다.");
            await RunSetupUpdateAsync(owner, latest);
            return true;
        }

        private static void TryDeleteDir(string d)
        {
            try { if (Directory.Exists(d)) Directory.Delete(d, true); }
            catch { }
        }

        // ---------- 공용 ----------

        private static async Task<LatestInfo> FetchLatestAsync(int timeoutMs)
        {
            try
            {
                // WebClient는 TLS 1.2가 꺼져 있을 수 있어 직접 켠다
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // 주소 끝에 시각 — 프록시가 예전 버전 안내를 돌려보내지 않도록
                    Task<byte[]> dl = wc.DownloadDataTaskAsync(new Uri(LatestUrl + "?t=" + DateTime.UtcNow.Ticks));
                    if (await Task.WhenAny(dl, Task.Delay(timeoutMs)) != dl)
                    {
                        wc.CancelAsync();
                        return null;
                    }
                    byte[] data = await dl;
                    using (var ms = new MemoryStream(data))
                    {
                        var ser = new DataContractJsonSerializer(typeof(LatestInfo));
                        var info = ser.ReadObject(ms) as LatestInfo;
                        // A manifest without a version is treated the same as a failed fetch.
                        return (info == null || string.IsNullOrEmpty(info.Version)) ? null : info;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        // 지금 버전보다 새 버전인가 (예: 1.0.1 → 1.1.0, 2.0 → 2.0.1)
        public static bool IsNewer(string latest)
        {
            Version lv, cv;
            // Version treats a missing component as lower, so "1.1.0" counts as newer than "1.1",
            // and a string such as "v1.2" fails to parse and yields false.
            if (!Version.TryParse(latest ?? "", out lv)) return false;
            if (!Version.TryParse(AppInfo.Version, out cv)) return false;
            return lv > cv;
        }

        private static string CurrentExePath()
        {
            // The full path of the running executable, which both routes use to find the folder
            // and derive file names.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        // 예전 판 이름 — 직접 파일 이름을 적지 않고 지금 파일 이름에서 만든다
        private static string OldExeName()
        {
            return Path.GetFileNameWithoutExtension(CurrentExePath()) + ".old.exe";
        }

        private static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder();
                // "x2" gives two lowercase hex digits per byte, 64 characters for the 32-byte
                // hash.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // 버전 끝 숫자의 받침에 맞춘 조사 (이/가)
        private static string IGa(string v)
        {
            char c = Last(v);
            // Digits whose Korean reading ends in a final consonant (0, 1, 3, 6, 7, 8) take "이";
            // the others take "가".
            return "013678".IndexOf(c) < 0 ? "가" : "이";
        }

        // 버전 끝 숫자의 받침에 맞춘 조사 (으로/로)
        private static string EuroRo(string v)
        {
            char c = Last(v);
            // Only 0, 3 and 6 take "으로"; 1, 7 and 8 end in ㄹ and take "로" like the vowel-final
            // digits.
            return "036".IndexOf(c) < 0 ? "로" : "으로";
        }

        private static char Last(string v)
        {
            if (!string.IsNullOrEmpty(v))
                return v[v.Length - 1];
            // An empty or null version is treated as ending in 0, giving "이" and "으로".
            return '0';
        }

        private static void TryDelete(string path)
        {
            // Failures are ignored; callers either retry or report leftovers themselves.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
