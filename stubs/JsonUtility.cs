// Stand-in for Unity's JsonUtility.ToJson: the public fields of the object in declaration order,
// enums as numbers, a null string as "".
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            var fields = obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.MetadataToken);
            return "{" + string.Join(",", fields.Select(f => "\"" + f.Name + "\":" + Value(f.GetValue(obj)))) + "}";
        }

        static string Value(object value)
        {
            switch (value)
            {
                case null: return "\"\"";
                case Enum number: return Convert.ToInt64(number).ToString(CultureInfo.InvariantCulture);
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return JsonSerializer.Serialize(value.ToString());
            }
        }
    }
}
