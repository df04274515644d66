/*
 * Maps a name string to an enum value: ConvertEnum scans public fields for an exact,
 * case-sensitive name and returns null without a match, while ConvertStringToEnum uses Enum.Parse.
 */
using System;
using System.Reflection;

namespace WelsaRa.Common.Enums
{
	public class EnumConversion
	{
		public static object ConvertEnum(Type enumType, string value)
		{
			FieldInfo[] fields = enumType.GetFields();

			for (int i = 0; i < fields.Length; i++)
			{
				if (fields[i].Name.Equals(value))
				{
					return fields[i].GetRawConstantValue();
				}
			}

			return null;
		}

		public static T ConvertStringToEnum<T>(string key)
		{
			return (T)Enum.Parse(typeof(T), key);
		}
	}
}
