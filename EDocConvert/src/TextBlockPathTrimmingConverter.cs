using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Globalization;

namespace EDocConvert
{
    /// <summary>
    /// パス、横幅、テキストコントロールの 3 つの値から、横幅に収まるように省略したパスに変換するコンバーター。
    /// </summary>
    public class TextBlockPathTrimmingConverter : IMultiValueConverter
    {
        /// <summary>
        /// パス文字列を、指定した文字数に収まるように省略します。
        /// </summary>
        /// <param name="pszOut">
        /// 省略したパスを受け取るバッファー。
        /// </param>
        /// <param name="szPath">
        /// 省略するパス文字列。
        /// </param>
        /// <param name="cchMax">
        /// 最大文字数。
        /// </param>
        /// <param name="dwFlags">
        /// フラグ。
        /// </param>
        /// <returns>
        /// 状態。
        /// </returns>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        static extern bool PathCompactPathEx(
            [Out] StringBuilder pszOut,
            string szPath,
            int cchMax,
            int dwFlags);

        /// <summary>
        /// パス、横幅、テキストコントロールの 3 つの値から、省略したパスに変換します。
        /// </summary>
        /// <param name="values">
        /// 値の配列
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
        /// 変換後の値。変換に失敗した場合は System.Windows.DependencyProperty.UnsetValue が返ります。
        /// </returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any wrong count or type returns UnsetValue, so the binding falls back instead of
            // throwing.
            if (values.Length == 3)
            {
                var filePath = values[0] as string;
                if (filePath != null)
                {
                    double controlWidth;
                    var controlWidthValue = values[1];
                    if (controlWidthValue is double)
                    {
                        controlWidth = (double)controlWidthValue;
                        var textControl = values[2] as TextBlock;
                        if (textControl != null)
                        {
                            var trimmedFilePath = filePath;
                            // Steps from the full length down, asking for one character less each
                            // time, until the measured width fits. For a 30-character path that is
                            // too wide, it tries 30, then 29, and so on. The string made at i = 0
                            // is returned without being measured.
                            for (var i = filePath.Length; i >= 0; i--)
                            {
                                if (this.GetDrawingWidth(textControl, trimmedFilePath) <= controlWidth)
                                    break;

                                trimmedFilePath = TruncatePath(filePath, i);
                            }

                            return trimmedFilePath;
                        }
                    }
                }
            }

            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// 値を変換します。(未実装)
        /// </summary>
        /// <param name="value">
        /// 値
        /// </param>
        /// <param name="targetTypes">
        /// ターゲットの型
        /// </param>
        /// <param name="parameter">
        /// 引数
        /// </param>
        /// <param name="culture">
        /// カルチャー情報
        /// </param>
        /// <returns>
        /// 変換後の値
        /// </returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// ファイルパスの表示サイズを取得します。
        /// </summary>
        /// <param name="textBlock">
        /// ターゲットのテキストコントロール。
        /// </param>
        /// <param name="str">
        /// ファイルパス。
        /// </param>
        /// <returns>
        /// ファイルパスの表示サイズ。
        /// </returns>
        private double GetDrawingWidth(TextBlock textBlock, string str)
        {
            // Uses the TextBlock's own font settings so the width matches what it renders.
            var typeface = new Typeface(
                textBlock.FontFamily,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch);

            var formattedText = new FormattedText(
                str,
                CultureInfo.CurrentCulture,
                textBlock.FlowDirection,
                typeface,
                textBlock.FontSize,
                textBlock.Foreground);

            return formattedText.Width;
        }

        /// <summary>
        /// パスの文字数を切り詰めます。
        /// </summary>
        /// <param name="path">
        /// 切り詰めるパス。
        /// </param>
        /// <param name="length">
        /// 文字数。
        /// </param>
        /// <returns>
        /// 文字数を切り詰めたパス。
        /// </returns>
        public static string TruncatePath(string path, int length)
        {
            // cchMax counts the terminating NUL, so the result has at most length - 1 characters.
            // For example, length 30 gives at most 29.
            var sb = new StringBuilder(length + 1);
            PathCompactPathEx(sb, path, length, 0);
            return sb.ToString();
        }
    }
}
