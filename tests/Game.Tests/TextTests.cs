/*
 * Checks the T translation helpers and the Json parser and serializer. The first test covers
 * argument formatting, a template with too few arguments, and _TAG returning its key. The second
 * parses a sample holding every JSON value kind and checks the .NET type each one becomes. It then
 * serializes and re-parses the result and compares the two structurally with JsonEqual.
 */
using System.Collections.Generic;
using Xunit;

namespace Game.Tests
{
    /// <summary>The text helpers every screen and server call rest on: T (translate and format) and Json.</summary>
    public class TextTests
    {
        [Fact]
        public void TranslatedTextIsFormattedAndABrokenFormatFallsBack()
        {
            Assert.Equal("3 of 5", T._("{0} of {1}", 3, 5));
            Assert.Equal("Play", T._("Play"));
            // Two placeholders with one argument must give back the template as written, not
            // throw.
            Assert.Equal("{0} and {1}", T._("{0} and {1}", 1));
            Assert.Equal("key", T._TAG("key"));
        }

        [Fact]
        public void JsonRoundTripsTheServersShapes()
        {
            var text = "{\"id\":42,\"ratio\":0.5,\"name\":\"A \\\"b\\\" \\u00e9\",\"ok\":true,\"none\":null,\"list\":[1,{\"x\":[]}]}";
            Assert.True(Json.IsJson(text));
            var obj = (Dictionary<string, object>)Json.Deserialize(text);
            // Whole numbers parse as long, so expecting int 42 would fail object equality.
            Assert.Equal(42L, obj["id"]);
            Assert.Equal(0.5, obj["ratio"]);
            Assert.Equal("A \"b\" \u00e9", obj["name"]);
            Assert.Equal(true, obj["ok"]);
            Assert.Null(obj["none"]);
            var list = (List<object>)obj["list"];
            Assert.Empty((List<object>)((Dictionary<string, object>)list[1])["x"]);

            // Nested dictionaries and lists compare by reference by default, so JsonEqual walks
            // them instead.
            Assert.Equal(obj, (Dictionary<string, object>)Json.Deserialize(Json.Serialize(obj)), new JsonEqual());
            Assert.False(Json.IsJson("a=1&b=2"));
        }

        sealed class JsonEqual : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b)
            {
                if (a is Dictionary<string, object> da && b is Dictionary<string, object> db)
                {
                    if (da.Count != db.Count) return false;
                    // The counts already match, so finding every key of da in db means both hold
                    // the same keys, in any order.
                    foreach (var p in da) if (!db.TryGetValue(p.Key, out var v) || !Equals(p.Value, v)) return false;
                    return true;
                }
                if (a is List<object> la && b is List<object> lb)
                {
                    if (la.Count != lb.Count) return false;
                    for (int i = 0; i < la.Count; i++) if (!Equals(la[i], lb[i])) return false;
                    return true;
                }
                return object.Equals(a, b);
            }
            /// <summary>
            /// With a constant hash, Equals alone decides.
            /// </summary>
            public int GetHashCode(object o) => 0;
        }
    }
}
