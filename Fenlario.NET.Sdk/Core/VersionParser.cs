/*
 * Reduces a version string to at most three dot-separated parts plus the text after the first
 * hyphen, then parses it.
 */
using System.Linq;
using NuGet.Versioning;

namespace Fenlario.NET.Sdk.Core
{
    internal class VersionParser : IVersionParser
    {
        public SemanticVersion Parse(string versionString)
        {
            var segments = versionString.Split('-');
            versionString = string.Join(".", segments[0].Split('.').Take(3));
            
            if (segments.Length > 1)
            {
                versionString += "-" + segments[1];
            }
            
            return SemanticVersion.Parse(versionString);
        }
    }
}
