/*
 * Hands out loggers: a subject-backed logger for a minimum level, and, for an API object, its
 * internal logger, falling back to the do-nothing logger.
 */
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Logging;

public static class ApiLogger
{
    public static readonly IApiLogger NullLogger = Fenlario.NET.Sdk.Logging.NullLogger.Instance;

    internal static ILogger Create(LogLevel minLevel)
    {
        return new SubjectLogger(minLevel);
    }

    public static IApiLogger GetCurrentLogger(IApi api)
    {
        if (api is not IApiInternal apiInternal)
        {
            return NullLogger;
        }

        return apiInternal.Logger;
    }
}
