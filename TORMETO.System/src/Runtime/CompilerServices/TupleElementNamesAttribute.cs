/*
 * Defines an attribute that carries a list of tuple element name strings. The parameterless form
 * carries an empty list.
 */
using System;
using System.Collections.Generic;


namespace System.Runtime.CompilerServices {
	/// <summary>
	/// Transformed System.ValueTuple to .NETの型名に復元
	/// </summary>
	[AttributeUsage(
		AttributeTargets.Class
		| AttributeTargets.Struct
		| AttributeTargets.Property
		| AttributeTargets.Field
		| AttributeTargets.Parameter
		| AttributeTargets.ReturnValue,
		AllowMultiple = false
	)]
	public sealed class TupleElementNamesAttribute : Attribute {
		readonly string[] _transformNames;

		public TupleElementNamesAttribute( string[] transformNames ) {
			// Null is rejected, and the other constructor stores an empty array, so TransformNames
			// is never null.
			if ( transformNames == null )
				throw new ArgumentNullException( nameof( transformNames ) );
			this._transformNames = transformNames;
		}

		public TupleElementNamesAttribute() {
			this._transformNames = new string[ 0 ];
		}

		public IList<string> TransformNames {
			// Returns the stored array itself, so the list has a fixed size and Add or Remove
			// throws NotSupportedException.
			get { return this._transformNames; }
		}
	}
}
