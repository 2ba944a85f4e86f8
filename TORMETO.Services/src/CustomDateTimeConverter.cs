/*
 * Newtonsoft.Json converter that reads DateTime values by parsing the token's text with invariant
 * culture; writing throws NotSupportedException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Globalization;

namespace TORMETO.Services
{
	internal class CustomDateTimeConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => objectType == typeof(DateTime);

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (!DateTime.TryParse(reader.Value?.ToString(), DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out var dt))
			{
				// A null or unparseable value reads as DateTime.MaxValue instead of failing
				// deserialization.
				dt = DateTime.MaxValue;
			}

			return dt;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
	}
}
