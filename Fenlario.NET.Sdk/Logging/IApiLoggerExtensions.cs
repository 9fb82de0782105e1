/*
 * Shortcut methods that wrap a message or exception into a LogEvent and pass it to the logger's
 * one Write method, defaulting to Info level and the NetLib layer.
 */
using System;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Logging;
public static class IApiLoggerExtensions
{
    public static void Write(this IApiLogger logger, string message, LogLevel level = LogLevel.Info, StackLayer layer = StackLayer.NetLib)
    {
        logger.Write(new LogEvent(message, level, layer));
    }

    public static void WriteException(this IApiLogger logger, Exception ex, StackLayer layer = StackLayer.NetLib)
    {
        // The exception's full ToString text, stack trace included, becomes the message at Error
        // level.
        logger.Write(new LogEvent(ex.ToString(), LogLevel.Error, layer));
    }

    public static void Info(this IApiLogger logger, string message)
    {
        Write(logger, message, LogLevel.Info);
    }

    public static void Error(this IApiLogger logger, string message)
    {
        Write(logger, message, LogLevel.Error);
    }
    public static void Error(this IApiLogger logger, Exception ex, string message)
    {
        // The message and the exception text are joined by a newline into a single Error event.
        Write(logger, $"{message}{Environment.NewLine}{ex}", LogLevel.Error);
    }
}
