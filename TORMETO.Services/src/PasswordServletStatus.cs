using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    /// <summary>
    /// サーバから通知される終了状態
    /// </summary>
    public enum PasswordServletStatus
    {
        /// <summary>
        /// 成功
        /// </summary>
        [EnumFieldText("成功")]
        Success = 0,
        /// <summary>
        /// パスワード設定失敗
        /// </summary>
        [EnumFieldText("パスワード変更に失敗しました。")]
        Modify_Failed = 1,
        /// <summary>
        /// 認証失敗
        /// </summary>
        [EnumFieldText("認証に失敗しました。")]
        Auth_Failed = 2,
        /// <summary>
        /// 必須項目なし
        /// </summary>
        [EnumFieldText("必須項目が設定されていません。")]
        No_Parameter = 3,
        /// <summary>
        /// ユーザ不明
        /// </summary>
        [EnumFieldText("IDとパスワードに合致するサービスユーザーが見つかりません。")]
        User_NotFound = 4,
        /// <summary>
        /// セッション未検出
        /// </summary>
        [EnumFieldText("セッションが見つからない、またはタイムアウトしました。")]
        Session_NotFount = 5,
        /// <summary>
        /// パスワード要求不正
        /// </summary>
        [EnumFieldText("新しいパスワードがパスワードポリシーを満たしていません。")]
        Invalid_Password = 6,
        /// <summary>
        /// セッションの情報が不正
        /// </summary>
        [EnumFieldText("セッションが管理しているオブジェクトが見つかりません。")]
        SesssionAttribute_NotFound = 7,

        /// <summary>
        /// クッキーの取得に失敗
        /// </summary>
        [EnumFieldText("クッキーの取得に失敗しました。")]
        RetrieveCookie_Failed = 8,

        /// <summary>
        /// 設定ファイルの読み込みに失敗
        /// </summary>
        [EnumFieldText("設定ファイルの読み込みに失敗しました。")]
        LoadSettings_Failed = 9,

        /// <summary>
        /// 共通鍵の復号化に失敗
        /// </summary>
        [EnumFieldText("共通鍵の復号化に失敗しました。")]
        DecryptCommonKey_Failed = 10,

        /// <summary>
        /// 暗号化データの復号化に失敗
        /// </summary>
        [EnumFieldText("暗号化データの復号化に失敗しました。")]
        DecryptValue_Failed = 11,

        /// <summary>
        /// サービス利用時間外
        /// </summary>
        [EnumFieldText("サービス利用時間外のため、パスワードの変更を行うことができません。")]
        Use_OverTime = 12,

        /// <summary>
        /// SQLExceptionによるエラー
        /// </summary>
        [EnumFieldText("SQLエラーが発生しました。")]
        SqlException = 98,
        /// <summary>
        /// 未知のエラー
        /// </summary>
        [EnumFieldText("想定外のエラーが発生しました。")]
        Exception = 99,
        /// <summary>
        /// サーバから返送された結果が設定されていない場合。
        /// </summary>
        [EnumFieldText("レスポンスに値が設定されていません。")]
        No_ResponseValue = 100,
    }
}
