using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace EDocConvert
{
    /// <summary>
    /// ブール値と Visibility を相互変更します。
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// ブール値と System.Windows.Visibility を相互変更します。
        /// </summary>
        /// <param name="value">
        /// 値。
        /// </param>
        /// <param name="targetType">
        /// ターゲットの型。
        /// </param>
        /// <param name="parameter">
        /// 変更の指示。
        /// Null が指定された場合、value が false の場合は Hidden、true の場合は Visible になります。
        /// reverse が指定された場合、value が false の場合は Visible、true の場合は Hidden になります。
        /// collapsed が指定された場合、value が false の場合は Collapsed、true の場合は Visible になります。
        /// </param>
        /// <param name="culture">
        /// カルチャー。
        /// </param>
        /// <returns>
        /// 変更後の値。
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
            {
                var ret = (bool)value;
                // Parameter is a semicolon-separated list of exact, case-sensitive tokens with
                // surrounding spaces trimmed; a null or non-string parameter means no tokens.
                var param = (parameter as string ?? string.Empty).Split(';')?.Select(p => p.Trim());
                // Reverse is applied first, so collapsed then decides how the resulting false is
                // hidden: true with "reverse;collapsed" gives Collapsed.
                if (param?.Contains("reverse") ?? false)
                    ret = !ret;

                return ret ? Visibility.Visible : (param?.Contains("collapsed") ?? false ? Visibility.Collapsed : Visibility.Hidden);
            }

            // Null or non-bool values yield UnsetValue, so the binding uses its fallback or
            // default value.
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// ブール値と System.Windows.Visibility を相互変更します。
        /// (未実装)
        /// </summary>
        /// <param name="value">
        /// 値。
        /// </param>
        /// <param name="targetType">
        /// ターゲットの型。
        /// </param>
        /// <param name="parameter">
        /// 変更の指示。
        /// </param>
        /// <param name="culture">
        /// カルチャー。
        /// </param>
        /// <returns>
        /// 値。
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
