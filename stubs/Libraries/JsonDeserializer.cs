// Stand-in for RestSharp 105's RestSharp.Deserializers.JsonDeserializer, which RestSharp 106 no
// longer has: 106's JSON serializer does the work.
namespace RestSharp.Deserializers
{
    public class JsonDeserializer : RestSharp.Serialization.Json.JsonSerializer
    {
    }
}
