using System.Web.Script.Serialization;

namespace Common
{
    public static class JsonToDictionary
    {
        /// <summary>
        /// Objects become Dictionary&lt;string, object&gt;, arrays ArrayList, and camel-case names bind to
        /// the properties of T whatever their case.
        /// </summary>
        public static T JsonToObject<T>(string json)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(json);
        }
    }
}
