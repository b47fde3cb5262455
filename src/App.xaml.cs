using System.Windows;

namespace QuaneTia;

public partial class App : Application
{
    /// 본계정 — 실행하는 동안 하나
    public static LegacyApi Api { get; } = new();
    public static Settings Settings { get; } = Settings.Load();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // 프로그램을 켜는 것이 자동 시작이다: 업데이트, 저장된 비밀번호로 로그인, 설정되어 있으면 접속
        new LoginWindow(autoStart: true).Show();
    }
}
