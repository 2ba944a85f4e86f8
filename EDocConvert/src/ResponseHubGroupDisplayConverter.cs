using System;
using TORMETO.Hub.EDoc.Models;
using System.Windows.Data;

namespace EDocConvert
{
    /// <summary>
    /// ResponseHubGroup を文字列に変換します。
    /// </summary>
    public class ResponseHubGroupDisplayConverter : IValueConverter
    {
        /// <summary>
        /// ResponseHubGroup を文字列に変換します。
        /// </summary>
        /// <param name="value">
        /// ResponseHubGroup。
        /// </param>
        /// <param name="targetType">
        /// 型。
        /// </param>
        /// <param name="parameter">
        /// 引数。
        /// </param>
        /// <param name="culture">
        /// カルチャー情報。
        /// </param>
        /// <returns>
        /// 変換後の文字列。
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value other than a ResponseHubGroup, including null, falls through to an empty
            // string.
            if (value is Models.ResponseHubGroup group)
            {
                // User groups show the bare name; the built-in kinds get a suffix so they can be
                // told apart from a user group with the same name.
                if (group.origin_type == OriginType.by_user)
                    return group.name;
                if (group.origin_type == OriginType.builtin)
                    return group.name + " (ビルトイン)";
                if (group.origin_type == OriginType.builtin_symbol)
                    return group.name + " (ビルトインシンボル)";
            }

            // Also reached for an origin type not listed above, so the result is never null.
            return string.Empty;
        }

        /// <summary>
        /// (未実装)
        /// </summary>
        /// <param name="value">
        /// 値。
        /// </param>
        /// <param name="targetType">
        /// 型。
        /// </param>
        /// <param name="parameter">
        /// 引数。
        /// </param>
        /// <param name="culture">
        /// カルチャー情報。
        /// </param>
        /// <returns>
        /// 変更後の値。
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
