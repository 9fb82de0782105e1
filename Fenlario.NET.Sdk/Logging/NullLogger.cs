/*
 * A single shared logger that discards every event; nothing outside can create another.
 */
using Fenlario.NET.Sdk.Core;

namespace Fenlario.NET.Sdk.Logging;

internal sealed class NullLogger : IApiLogger
{
    public static readonly IApiLogger Instance = new NullLogger();

    private NullLogger(){}

    public void Write(LogEvent logEvent)
    {
    }
}
