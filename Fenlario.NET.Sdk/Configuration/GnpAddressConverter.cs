/*
 * Reads a GNP address from a JSON string. A null or empty string gives Address.Pc, a "0x" prefix
 * is parsed as hex, and anything else is matched by name; writing is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Configuration
{
   internal class GnpAddressConverter : JsonConverter<Address>
   {
      public override Address Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
      {
         var input = reader.GetString();
         if (string.IsNullOrEmpty(input))
            return Address.Pc;

         if (input.StartsWith("0x"))
         {
            return ParseHex(input.Substring(2));
         }

         // Names match ignoring case, with or without underscores, so a name "A_B" matches "ab";
         // when nothing matches, the result is the type's default value.
         return Address.GetAll()
             .FirstOrDefault(address => IsMatch(address, input));
      }

      private static bool IsMatch(Address address, string name) =>
          string.Equals(address.Name, name, StringComparison.OrdinalIgnoreCase)
       || string.Equals(address.Name.Replace("_", ""), name, StringComparison.OrdinalIgnoreCase);

      private static Address ParseHex(string input)
      {
         // Only the digits after "0x" are parsed, so "0x1F" becomes 31, and invalid digits throw
         // FormatException.
         var value = int.Parse(input, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
         return Address.Get(value);
      }

      public override void Write(Utf8JsonWriter writer, Address value, JsonSerializerOptions options)
      {
         throw new NotSupportedException();
      }
   }
}
