/*
 * Adds a TryGetValue lookup on JsonObject, which SwitchConverter uses to find the tag key; a key
 * present with a JSON null value still returns true with node set to null.
 */
using System.Text.Json.Nodes;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer
{
    internal static class JsonObjectExtensions
    {
        public static bool TryGetValue(this JsonObject jsonObject, string key, out JsonNode node)
        {
            if (jsonObject.ContainsKey(key))
            {
                node = jsonObject[key];
                return true;
            }
            else
            {
                node = null;
                return false;
            }
        }
    }
}
