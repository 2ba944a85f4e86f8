/*
 * Declares three attributes that are read by reflection. One selects the properties printed by
 * BusinessEntityBase.ToString. One marks properties for operation-log details, with an optional
 * display name and flags. One gives enum fields or constants a display text.
 */
using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// <see cref="BusinessEntityBase.ToString"/> に出力するプロパティを示します。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ToStringParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// 操作ログの詳細に記録する項目を示します。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OperationLogDetailItemAttribute : Attribute
    {
        /// <summary>
        /// プロパティ名を表示名とします。
        /// </summary>
        public OperationLogDetailItemAttribute()
        {
        }

        /// <summary>
        /// 表示名を指定します。
        /// </summary>
        public OperationLogDetailItemAttribute(string displayName)
        {
            // The parameterless constructor leaves DisplayName null; only this one sets it.
            DisplayName = displayName;
        }

        /// <summary>表示名</summary>
        public string DisplayName { get; }

        /// <summary>重要な項目かどうか</summary>
        public bool Important { get; set; }

        /// <summary>値を明示的に変換して記録するかどうか</summary>
        public bool ConversionExplicitly { get; set; }
    }

    /// <summary>
    /// 列挙値や定数の表示用文字列を示します。
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumFieldTextAttribute : Attribute
    {
        /// <summary>
        /// 表示用文字列を指定します。
        /// </summary>
        public EnumFieldTextAttribute(string text)
        {
            // Text is fixed at construction, since the attribute exposes no setter.
            Text = text;
        }

        /// <summary>表示用文字列</summary>
        public string Text { get; }
    }
}
