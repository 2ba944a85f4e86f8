namespace TORMETO.Hub.EDoc.Models
{
    /// <summary>
    /// TORMETO Hub のユーザーの登録・更新要求です。
    /// </summary>
    public class RequestHubCreateUpdateUser
    {
        /// <summary>ログイン名を取得または設定します。</summary>
        public string login_name { get; set; }

        /// <summary>メールアドレスを取得または設定します。</summary>
        public string email { get; set; }

        /// <summary>姓を取得または設定します。</summary>
        public string family_name { get; set; }

        /// <summary>名を取得または設定します。</summary>
        public string given_name { get; set; }

        /// <summary>表示名を取得または設定します。</summary>
        public string preferred_username { get; set; }

        /// <summary>所属グループのIDを取得または設定します。</summary>
        public string[] group_ids { get; set; }
    }
}
