using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Imiji
{
    /// <summary>
    /// 프로그램 전체가 쓰는 정보와 Windows에 맡기는 일 — 버전, 설치판인지, 기본 앱인지, 주소·폴더 열기.
    /// </summary>
    internal static class AppInfo
    {
        /// <summary>Inno Setup이 쓰는 제거 정보 키 (UpdateService.AfterUpdate가 버전을 고쳐 쓰는 그 키).</summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" +
                                            "{5D8561A8-A88B-43D0-B625-2D4ED9C6A2EA}_is1";

        /// <summary>빌드 파일의 Version — 앞 세 자리만 (예: 1.0.0).</summary>
        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        private static string ExePath
        {
            get { return Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule.FileName; }
        }

        /// <summary>설치판인가 — 제거 정보가 있고 그 설치 폴더가 지금 실행 중인 파일의 폴더일 때.</summary>
        public static bool IsInstalled
        {
            get
            {
                try
                {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    {
                        string dir = rk?.GetValue("InstallLocation") as string;
                        if (string.IsNullOrEmpty(dir)) return false;
                        // Inno Setup writes the folder with a trailing backslash; both sides are
                        // compared without one.
                        return string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'),
                                             Path.GetDirectoryName(ExePath).TrimEnd('\\', '/'),
                                             StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>Windows가 .jpg를 이 프로그램으로 여는가 — 사용자가 고른 ProgId의 열기 명령에 이 파일이 있을 때.</summary>
        public static bool IsDefaultImageApp()
        {
            try
            {
                string progId;
                using (RegistryKey choice = Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.jpg\UserChoice"))
                    progId = choice?.GetValue("ProgId") as string;
                if (string.IsNullOrEmpty(progId)) return false;
                using (RegistryKey cmd = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
                {
                    string line = cmd?.GetValue(null) as string;
                    return line != null && line.IndexOf(ExePath, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        /// <summary>Windows 설정의 기본 앱 화면을 연다.</summary>
        public static void OpenDefaultAppsSettings() => OpenUrl("ms-settings:defaultapps");

        /// <summary>웹 주소나 ms-windows-store: 주소를 Windows에 맡겨 연다.</summary>
        public static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* 열 프로그램이 없으면 조용히 넘어간다 */ }
        }

        public static void OpenHomepage() => OpenUrl(UpdateService.PageUrl);

        /// <summary>
        /// 줄바꿈을 단어 사이에서만 — 한 단어 안의 글자끼리는 U+2060(WORD JOINER)으로 잇는다.
        /// 빈칸과 줄바꿈은 그대로 둔다.
        /// </summary>
        public static string KeepWords(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder(text.Length * 2);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A joiner goes only between two non-space characters, and never inside a
                // surrogate pair.
                if (i > 0 && !char.IsWhiteSpace(c) && !char.IsWhiteSpace(text[i - 1]) && !char.IsHighSurrogate(text[i - 1]))
                    sb.Append('\u2060');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>탐색기를 열어 저장한 파일을 골라 보여 준다.</summary>
        public static void ShowInFolder(string path)
        {
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch { /* 탐색기를 못 열어도 파일은 저장되어 있다 */ }
        }
    }
}
