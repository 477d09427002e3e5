using System;
using System.Linq;
using System.Windows;

namespace Imiji
{
    /// <summary>
    /// 프로그램 시작 — MainWindow를 띄운다 (StartupUri). 파일 인수는 MainWindow가 받는다.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>업데이트로 새 파일로 바꾼 뒤 다시 켜졌는가 (UpdateService.UpdatedArg).</summary>
        public static bool JustUpdated { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            JustUpdated = e.Args.Contains(UpdateService.UpdatedArg, StringComparer.OrdinalIgnoreCase);
            base.OnStartup(e);
        }
    }
}
