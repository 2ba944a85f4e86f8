/*
 * Builds a URL query string from name/value pairs held in a NameValueCollection, which keeps
 * several values per name. Add, Remove and Replace return the builder for chaining. ToString
 * URL-encodes every pair and joins the pairs with '&'. Build fills a builder from an object's
 * public instance properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Web;

namespace System.Web {
	[DebuggerDisplay( "{ToString()}" )]
	public class QueryBuilder {

		private NameValueCollection m_Items = new NameValueCollection();

		/// <summary>
		/// <para>
		/// 同名項目がクエリに存在しても追加される点に注意
		/// </para>
		/// </summary>
		public QueryBuilder Add( string name, string value, bool ignoreEmptyValue = true ) {
			if ( string.IsNullOrEmpty( name ) )
				throw new ArgumentException( "'name' を NULL または空にすることはできません。", nameof( name ) );
			// Null or empty values are dropped by default; with ignoreEmptyValue false they are
			// stored as an empty string, which gives 'name='.
			if ( !string.IsNullOrEmpty( value ) || !ignoreEmptyValue )
				m_Items.Add( name, ( value ?? string.Empty ) );
			return this;
		}

		public QueryBuilder Remove( string name ) {
			m_Items.Remove( name );
			return this;
		}

		public QueryBuilder Replace( string name, string value ) {
			m_Items.Remove( name );
			// Calls Add with its default setting, so replacing a name with an empty value only
			// removes the name.
			return this.Add( name, value );
		}

		public override string ToString() {
			// Each value of a name becomes its own pair: a=1, a=2 and b='x y' give
			// 'a=1&a=2&b=x+y'.
			var query = this.m_Items.AllKeys
				.SelectMany( key => m_Items.GetValues( key ), ( key, value ) => new { key, value } )
				.Where( i => i.value != null ) // 空の値は Add の ignoreEmptyValue で決める
				.Select( i => HttpUtility.UrlEncode( i.key ) + "=" + HttpUtility.UrlEncode( i.value ) );
			return string.Join( "&", query );
		}

		// ========[ static ]========

		public static string Build( object obj ) {
			if ( obj == null )
				throw new ArgumentNullException( nameof( obj ) );
			var builder = new QueryBuilder();
			foreach ( var prop in obj.GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ) ) {
				// Properties whose read throws, such as indexers, are skipped by the empty catch.
				try {
					var name = prop.Name;
					// Interpolation turns null into an empty string, which Add then drops.
					var value = $"{prop.GetValue( obj )}";
					builder.Add( name, value );
				} catch {
				}
			}
			return builder.ToString();
		}
	}
}
