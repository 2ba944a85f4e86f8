namespace TORMETO.Hub.EDoc.Models
{
    /// <summary>
    /// TORMETO Hub のユーザー情報です。
    /// </summary>
    public class ResponseUser
    {
        /// <summary>ユーザーIDを取得または設定します。</summary>
        public string user_id { get; set; }

        /// <summary>ログイン名を取得または設定します。</summary>
        public string login_name { get; set; }

        /// <summary>表示名を取得または設定します。</summary>
        public string preferred_username { get; set; }

        /// <summary>メールアドレスを取得または設定します。</summary>
        public string email { get; set; }

        /// <summary>姓を取得または設定します。</summary>
        public string family_name { get; set; }

        /// <summary>名を取得または設定します。</summary>
        public string given_name { get; set; }

        /// <summary>テナントのルート フォルダーのノードIDを取得または設定します（users/me の応答）。</summary>
        public string tenant_root_folder { get; set; }
    }
}
