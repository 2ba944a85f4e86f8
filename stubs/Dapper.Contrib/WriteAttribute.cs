// Dapper.Contrib の Dapper.Contrib.Extensions.WriteAttribute の代替品。
// Dapper.Contrib は使わず属性だけが付けられているため、その属性だけを置く。
using System;

namespace Dapper.Contrib.Extensions
{
    /// <summary>
    /// プロパティを書き込み対象にするかどうかを示します。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class WriteAttribute : Attribute
    {
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public WriteAttribute(bool write)
        {
            Write = write;
        }

        /// <summary>
        /// 書き込み対象かどうかを取得します。
        /// </summary>
        public bool Write { get; }
    }
}
