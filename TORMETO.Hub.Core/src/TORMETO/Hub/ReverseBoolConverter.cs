using System;
using System.Globalization;
using System.Windows.Data;

namespace TORMETO.Hub;

/// <summary>
/// 論理値の否定値との間の変換を行います.
/// </summary>
public class ReverseBoolConverter : IValueConverter
{
    /// <summary>
    /// 値 (論理値) が否定された論理値に変換します.
    /// </summary>
    /// <param name="value">値 (論理値).</param>
    /// <param name="targetType">変換の対象となる型. この引数は使用されません.</param>
    /// <param name="parameter">変換処理で使用するコンバーター パラメーターとして使用する任意のデータ. この引数は使用されません.</param>
    /// <param name="culture">変換処理で使用するカルチャ情報として使用する任意のデータ. この引数は使用されません.</param>
    /// <returns>否定された論理値.</returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The unboxing cast throws on null or on a non-bool value, so the bound source must always
        // supply a bool.
        return (!((bool)value));
    }

    /// <summary>
    /// 値 (否定された論理値) が論理値に変換されます.
    /// </summary>
    /// <param name="value">値 (否定された論理値).</param>
    /// <param name="targetType">変換の対象となる型. この引数は使用されません.</param>
    /// <param name="parameter">変換処理で使用するコンバーター パラメーターとして使用する任意のデータ. この引数は使用されません.</param>
    /// <param name="culture">変換処理で使用するカルチャ情報として使用する任意のデータ. この引数は使用されません.</param>
    /// <returns>論理値.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Negation is its own inverse, so the same expression as Convert lets a two-way binding
        // round-trip.
        return (!((bool)value));
    }
}
