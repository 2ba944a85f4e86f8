using System;
using System.Collections.Generic;

namespace TORMETO.Services
{
    /// <summary>
    /// ParameterStringBuilder のデスクリプターです。
    /// </summary>
    /// <typeparam name="Keywords"></typeparam>
    internal abstract class ParameterStringBuilder<Keywords>
    {
        /// <summary>
        /// 区切り文字
        /// </summary>
        private string Separator { get; set; }

        /// <summary>
        /// This field is static in a generic class, so there is one table per closed type and every
        /// builder with the same Keywords type shares it. Its key order sets the order of ToString
        /// output and the set of keywords that ContainsKey knows.
        /// </summary>
        private static readonly Dictionary<Keywords, string> m_Defaults = new Dictionary<Keywords, string>();
        /// <summary>
        /// 既定値一覧
        /// </summary>
        protected static Dictionary<Keywords, string> Defaults
        {
            get { return m_Defaults; }
        }

        /// <summary>
        /// This holds only keywords that were set explicitly. A keyword that is absent here has its
        /// property at the default.
        /// </summary>
        private readonly Dictionary<Keywords, string> m_Values = new Dictionary<Keywords, string>();
        /// <summary>
        /// 値リスト
        /// </summary>
        private Dictionary<Keywords, string> Values
        {
            get { return m_Values; }
        }

        /// <summary>
        /// 指定された属性名での文字列値を取得または設定します。
        /// </summary>
        /// <param name="keyName">属性名。</param>
        /// <returns></returns>
        public string this[string keyName]
        {
            get { return GetValue(keyName); }
            set { SetValue(keyName, value); }
        }

        /// <summary>
        /// 指定された属性値での文字列値を取得または設定します。
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public string this[Keywords keyword]
        {
            // The getter reads the derived property, not Values, so an unset keyword returns
            // whatever Remove last wrote there, which is its default.
            get { return GetPropertyValue(keyword); }
            set { SetValue(keyword, value); }
        }

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public ParameterStringBuilder()
        {
            Separator = ",";
            // Values is still empty here, so each Remove inside Clear returns false at once and no
            // SetPropertyValue override runs during construction.
            Clear();
        }

        /// <summary>
        /// デリミタ文字列を作成します。
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Only keywords that were set are written, in Defaults key order. Example with key
            // names "a" and "c", where a = "1,2" and c = "x": the result is "a=1,,2,c=x".
            List<string> param = new List<string>();
            foreach (Keywords key in Defaults.Keys)
            {
                if (Values.ContainsKey(key)) param.Add(FormatParameter(key));
            }
            return String.Join(Separator, param.ToArray());
        }

        /// <summary>
        /// 値をフォーマットします。
        /// </summary>
        /// <param name="key">属性値。</param>
        /// <returns></returns>
        private string FormatParameter(Keywords key)
        {
            return FormatParameter(GetKeyName(key), this[key]);
        }

        /// <summary>
        /// 指定された属性および値を文字列としてフォーマットします。
        /// </summary>
        /// <param name="key">属性名。</param>
        /// <param name="value">値。</param>
        /// <returns></returns>
        private string FormatParameter(string key, string value)
        {
            return String.Format("{0}={1}", this.Escape(key), Escape(value));
        }

        /// <summary>
        /// 特殊文字をエスケープします。
        /// </summary>
        /// <param name="text">エスケープする文字列。</param>
        /// <returns></returns>
        private string Escape(string text)
        {
            // Doubling the separator keeps a comma inside a name or value apart from the commas
            // between pairs. Example: "1,2" becomes "1,,2".
            return text.Replace(Separator, Separator + Separator);
        }

        /// <summary>
        /// 指定された属性を含んでいるかを判定します。
        /// </summary>
        /// <param name="keyName">属性名</param>
        /// <returns></returns>
        public bool ContainsKey(string keyName)
        {
            // The name comparison is exact and case-sensitive, because Normalize is not applied
            // here.
            foreach (Keywords key in Defaults.Keys)
            {
                if (this.GetKeyName(key) == keyName) return true;
            }
            return false;
        }

        /// <summary>
        /// 指定された属性に値が設定されているかを判定します。
        /// </summary>
        /// <param name="keyName">属性名。</param>
        /// <returns></returns>
        public bool HasValue(string keyName)
        {
            if (!ContainsKey(keyName)) return false;
            // The known-name check comes first, so an unknown name returns false instead of
            // reaching GetKeyword.
            return HasValue(this.GetKeyword(keyName));
        }

        /// <summary>
        /// 指定された属性に値が設定されているか判定します。
        /// </summary>
        /// <param name="keyword">属性。</param>
        /// <returns></returns>
        public bool HasValue(Keywords keyword)
        {
            return Values.ContainsKey(keyword);
        }

        /// <summary>
        /// 指定された属性値をモデルから削除します。値は既定値が設定されます。
        /// </summary>
        /// <param name="keyName">属性名。</param>
        /// <returns></returns>
        public bool Remove(string keyName)
        {
            if (!ContainsKey(keyName)) return false;
            return Remove(this.GetKeyword(keyName));
        }

        /// <summary>
        /// 指定された属性値をモデルから削除します。値は既定値が設定されます。
        /// </summary>
        /// <param name="keyword">属性。</param>
        /// <returns></returns>
        public bool Remove(Keywords keyword)
        {
            if (!Values.ContainsKey(keyword)) return false;
            // The property is reset to its default before the keyword leaves Values. Defaults must
            // therefore hold an entry for every keyword that can be set.
            this.SetPropertyValue(keyword, Defaults[keyword]);
            Values.Remove(keyword);
            return true;
        }

        /// <summary>
        /// 全ての値を既定値に初期化します
        /// </summary>
        public void Clear()
        {
            foreach(Keywords key in Defaults.Keys)
            {
                Remove(key);
            }
        }

        /// <summary>
        /// 指定された属性名での文字列値を取得します。
        /// </summary>
        /// <param name="keyName">属性名。</param>
        /// <returns></returns>
        private string GetValue(string keyName)
        {
            // There is no ContainsKey check here, so an unknown name gets whatever GetKeyword does
            // with it.
            return GetPropertyValue(GetKeyword(keyName));
        }

        /// <summary>
        /// 指定された属性名での文字列値を設定します。
        /// </summary>
        /// <param name="keyName">属性名。</param>
        /// <param name="value">値。</param>
        /// <returns></returns>
        protected bool SetValue(string keyName, string value)
        {
            if (!ContainsKey(keyName)) return false;
            SetValue(this.GetKeyword(keyName), value);
            return true;
        }

        /// <summary>
        /// 指定された属性値での文字列値を設定します。
        /// </summary>
        /// <param name="keyword">属性。</param>
        /// <param name="value">値。</param>
        /// <returns></returns>
        protected void SetValue(Keywords keyword, string value)
        {
            // Null means "unset". It restores the default instead of storing null, so Values never
            // holds a null value.
            if (value == null)
            {
                this.Remove(keyword);
                return;
            }
            this.SetPropertyValue(keyword, value);
            if (!Values.ContainsKey(keyword))
            {
                Values.Add(keyword, value);
                return;
            }
            Values[keyword] = value;
        }

        /// <summary>
        /// 指定された属性に一致する属性値文字列を取得します。
        /// </summary>
        /// <param name="keyword">属性。</param>
        /// <returns></returns>
        protected abstract string GetPropertyValue(Keywords keyword);

        /// <summary>
        /// 指定された属性に属性値文字列を設定します。
        /// </summary>
        /// <param name="keyword">属性。</param>
        /// <param name="value">値。</param>
        protected abstract void SetPropertyValue(Keywords keyword, string value);

        /// <summary>
        /// 指定された属性の属性名を取得します。
        /// </summary>
        /// <param name="keyword">属性。</param>
        /// <returns></returns>
        protected abstract string GetKeyName(Keywords keyword);

        /// <summary>
        /// 指定された属性名に一致する属性を取得します。
        /// </summary>
        /// <param name="keyName">属性名。</param>
        /// <returns></returns>
        protected abstract Keywords GetKeyword(string keyName);

        /// <summary>
        /// 属性名を正規化します。
        /// </summary>
        /// <param name="keyName">属性名。</param>
        /// <returns></returns>
        protected virtual string Normalize(string keyName)
        {
            // ToLower without a culture argument uses the current culture.
            return keyName.ToLower();
        }
    }
}
