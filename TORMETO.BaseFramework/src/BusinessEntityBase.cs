/*
 * Base for business entities. It provides a validation wrapper, a deep copy made by a binary
 * serialization round-trip, and a ToString built from properties marked with
 * ToStringParameterAttribute.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// ビジネスエンティティの基底クラスです。
    /// </summary>
    [Serializable]
    public abstract class BusinessEntityBase
    {
        /// <summary>
        /// 項目の検証処理を実行します。検証エラーは throwOnError が true なら送出し、false なら false を返します。
        /// </summary>
        /// <param name="throwOnError">検証エラーを例外として送出する場合は true</param>
        /// <param name="body">検証処理</param>
        /// <returns>検証に成功した場合は true</returns>
        public static bool ValidateItemHelper(bool throwOnError, Action body)
        {
            // The filter catches TormetoBEException only when throwOnError is false. When it is
            // true the exception propagates, and other exception types always propagate.
            try
            {
                body();
                return true;
            }
            catch (TormetoBEException) when (!throwOnError)
            {
                return false;
            }
        }

        /// <summary>
        /// エンティティの深いコピーを作成します。
        /// </summary>
        public virtual object Clone()
        {
            using (var stream = new MemoryStream())
            {
                // The copy needs every object reachable from the entity to be marked serializable,
                // or Serialize throws.
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                // Rewinding the stream is needed so Deserialize reads from the start of what was
                // just written.
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// <see cref="ToStringParameterAttribute"/> が付いたプロパティの値を並べた文字列を返します。
        /// </summary>
        public override string ToString()
        {
            var items = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.IsDefined(typeof(ToStringParameterAttribute), true))
                .Select(p => p.Name + "=" + Format(p.GetValue(this, null)));
            // For example, AppId "A" and UserId "u" on BECommonAppSystemUser can give
            // BECommonAppSystemUser {AppId=A, UserId=u}.
            return GetType().Name + " {" + string.Join(", ", items) + "}";
        }

        private static string Format(object value)
        {
            // Strings are excluded because they are IEnumerable too. Other collections print as,
            // for example, [1, 2].
            if (value is IEnumerable list && !(value is string))
            {
                return "[" + string.Join(", ", list.Cast<object>()) + "]";
            }
            return value?.ToString() ?? "null";
        }
    }
}
