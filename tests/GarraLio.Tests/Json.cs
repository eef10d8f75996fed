using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace GarraLio.Tests
{
    /// <summary>
    /// Reads the core configs the builders write, whatever collection types the serializer
    /// picks for nested arrays.
    /// </summary>
    internal static class Json
    {
        public static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json);
        }

        public static Dictionary<string, object> Obj(object o, params string[] path)
        {
            object cur = o;
            foreach (string key in path) cur = ((Dictionary<string, object>)cur)[key];
            return (Dictionary<string, object>)cur;
        }

        public static List<object> Arr(object o)
        {
            return ((IEnumerable)o).Cast<object>().ToList();
        }
    }
}
