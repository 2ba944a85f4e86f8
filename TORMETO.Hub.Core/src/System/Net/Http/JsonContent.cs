using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace System.Net.Http
{
    /// <summary>
    /// JSONを送信するHttpContentの実装
    /// </summary>
    public class JsonContent : StringContent
    {
        /// <summary>
        /// JSON の JToken から JsonContent を初期化します。
        /// </summary>
        /// <param name="json">JSON JToken</param>
        public JsonContent(JToken json) : base(json.ToString(), Encoding.UTF8, "application/json") { }

        /// <summary>
        /// アプリケーションのオブジェクトの JSON 表現から JsonContent を初期化します。
        /// </summary>
        /// <param name="obj">アプリケーションのオブジェクト</param>
        public JsonContent(object obj) : this((JToken)JsonConvert.SerializeObject(obj)) { }
    }
}
