// Stand-in for UnityEngine's JsonUtility (engine stand-in), handing on to System.Text.Json with
// Unity's rules as far as the callers need: public fields are read, keys the type
// lacks are ignored, and fields the JSON lacks keep the values the type's constructor gave them.
using System;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            AllowTrailingCommas = false
        };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return JsonSerializer.Deserialize(json, type, Options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
