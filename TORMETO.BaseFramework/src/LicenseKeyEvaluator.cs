/*
 * Checks a license key against a template one character at a time and reads the concurrent-license
 * count from the positions the template marks with C. Any mismatch returns 0 instead of throwing,
 * so 0 also serves as the invalid result.
 */
using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// ライセンスキーを雛形に照らして評価します。雛形の 'C' は同時利用ライセンス数の数字の桁、
    /// 'X' は任意の英数字、それ以外の文字はそのまま一致しなければならない文字を表します。
    /// </summary>
    public class LicenseKeyEvaluator
    {
        private readonly string m_Template;

        /// <summary>指定した雛形で <see cref="LicenseKeyEvaluator"/> クラスのインスタンスを初期化します。</summary>
        public LicenseKeyEvaluator(string template)
        {
            if (string.IsNullOrEmpty(template)) throw new ArgumentNullException(nameof(template));
            m_Template = template;
        }

        /// <summary>
        /// ライセンスキーの同時利用ライセンス数を返します。雛形に合わないキーは 0 です。
        /// </summary>
        public int CalculateCalCount(string licenseKey)
        {
            // The key must have exactly the template's length; a null key also yields 0.
            if (licenseKey == null || licenseKey.Length != m_Template.Length) return 0;

            var cal = 0;
            for (var i = 0; i < m_Template.Length; i++)
            {
                // Only the key is upper-cased, so lowercase key letters match X and uppercase
                // literal characters, while a lowercase letter literal in the template can never
                // match.
                char pattern = m_Template[i], c = char.ToUpperInvariant(licenseKey[i]);
                var isDigit = c >= '0' && c <= '9';
                if (pattern == 'C')
                {
                    if (!isDigit) return 0;
                    // C digits are read left to right as one decimal number even when they are not
                    // next to each other: the template XC-CX with the key A0-5B gives 0*10+5 = 5.
                    cal = cal * 10 + (c - '0');
                }
                else if (pattern == 'X' ? !(isDigit || (c >= 'A' && c <= 'Z')) : c != pattern)
                {
                    return 0;
                }
            }
            return cal;
        }
    }
}
