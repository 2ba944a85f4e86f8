using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーション認証方法
    /// </summary>
    public enum ApplicationCertifyType
    {
        /// <summary>OS認証（Windows のユーザーでログオン）</summary>
        OSAuth = 0,
        /// <summary>RDBMS認証（ユーザーIDとパスワードでログオン）</summary>
        RDBMSAuth = 1,
    }

    /// <summary>
    /// データベースへの接続の認証方法
    /// </summary>
    public enum DatabaseCertifyType
    {
        /// <summary>Windows 認証</summary>
        WindowsNT = 0,
        /// <summary>SQL Server 認証</summary>
        Sa = 1,
        /// <summary>Windows 認証（WindowsNT と同じ）</summary>
        Windows = WindowsNT,
        /// <summary>Windows 認証（WindowsNT と同じ）</summary>
        IntegratedWindows = WindowsNT,
        /// <summary>SQL Server 認証（Sa と同じ）</summary>
        Sql = Sa,
    }

    /// <summary>
    /// データベースサーバーの種類
    /// </summary>
    public enum DatabaseServerType
    {
        /// <summary>SQL Server</summary>
        SQLServer = 0,
        /// <summary>クラウド</summary>
        SaaS = 1,
    }

    /// <summary>
    /// データベースの照合順序
    /// </summary>
    public enum DatabaseCollationType
    {
        /// <summary>大文字と小文字を区別しない</summary>
        Japanese_CI_AS = 0,
        /// <summary>大文字と小文字を区別する</summary>
        Japanese_CS_AS = 1,
    }

    /// <summary>
    /// ログオン時のユーザーの入力方法（システム情報の LogOnStyle の値）
    /// </summary>
    public enum LogOnUserInputType
    {
        /// <summary>ユーザーIDを入力する</summary>
        UserId = 0,
    }

    /// <summary>
    /// システムユーザーのユーザーレベル
    /// </summary>
    public enum SystemUserLevel
    {
        /// <summary>未設定</summary>
        NotSetting = 0,
        /// <summary>管理者</summary>
        Admin = 1,
    }

    /// <summary>
    /// アカウント利用区分
    /// </summary>
    public enum AccountUse
    {
        /// <summary>未設定</summary>
        NotSetting = 0,
        /// <summary>有効</summary>
        Valid = 1,
    }

    /// <summary>
    /// ユーザーの役割
    /// </summary>
    public enum SystemUserRole
    {
        /// <summary>すべての機能</summary>
        Full = 0,
    }

    /// <summary>
    /// ワンタイムパスワード利用区分
    /// </summary>
    public enum OnetimePasswordUse
    {
        /// <summary>利用しない</summary>
        NotUse = 0,
    }

    /// <summary>
    /// パスワードレス認証利用区分
    /// </summary>
    public enum PasswordlessUse
    {
        /// <summary>利用しない</summary>
        NotUse = 0,
    }

    /// <summary>
    /// システムユーザーのユーザースコープ
    /// </summary>
    public enum SystemUserScope
    {
        /// <summary>全体</summary>
        Global = 0,
    }

    /// <summary>
    /// 環境設定の有効範囲
    /// </summary>
    public enum ConfigurationScope
    {
        /// <summary>全体</summary>
        Global = 0,
    }

    /// <summary>
    /// パターン設定のコピーオプション
    /// </summary>
    [Flags]
    public enum PatternSettingsCopyOptions
    {
        /// <summary>指定なし</summary>
        None = 0,
    }

    /// <summary>
    /// アドインの設定の種類
    /// </summary>
    public enum CustomConfigType
    {
        /// <summary>ダッシュボード設定</summary>
        DashboardSettings,
        /// <summary>ログイン設定</summary>
        LoginSettings,
        /// <summary>メニュー設定</summary>
        MenuSettings,
        /// <summary>アドインパッケージの配布状況</summary>
        AddinDeploySettings,
    }

    /// <summary>
    /// アドインのスクリプト定義カタログの種類
    /// </summary>
    public enum CustomScriptCatalogType
    {
        /// <summary>パッケージに含めるファイル</summary>
        PackageFiles,
    }

    /// <summary>
    /// アドインのステータス
    /// </summary>
    public enum AddinStatus
    {
        /// <summary>利用可能</summary>
        Available = 1,
    }

    /// <summary>
    /// アドインパッケージの配布状況
    /// </summary>
    public enum AddinDeployStatus
    {
        /// <summary>配布準備済み</summary>
        Prepared = 0,
        /// <summary>配布成功</summary>
        Successful = 1,
    }

    /// <summary>
    /// データ領域のステータス
    /// </summary>
    public enum DataAreaStatus
    {
        /// <summary>正常</summary>
        Healthy = 0,
    }

    /// <summary>
    /// データ領域ユーザーのステータス
    /// </summary>
    public enum AreaUserStatus
    {
        /// <summary>利用可能</summary>
        Available = 0,
    }

    /// <summary>
    /// 暦の表示方法
    /// </summary>
    public enum KoyomiMode
    {
        /// <summary>西暦</summary>
        Seireki = 0,
        /// <summary>和暦</summary>
        Wareki = 1,
    }

    /// <summary>
    /// 日付の表示形式
    /// </summary>
    public enum IntDateDisplayStyle
    {
        /// <summary>スラッシュ区切り（2024/04/01、令和06/04/01）</summary>
        Slash = 0,
        /// <summary>漢字（2024年4月1日、令和6年4月1日）</summary>
        Kanji = 1,
    }
}
