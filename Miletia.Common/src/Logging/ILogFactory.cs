/*
 * Creates a logger for a type; the logger name defaults to "MyDefaultLogger".
 */
using System;

namespace Miletia.Common.Logging
{
    public interface ILogFactory
    {
        ILogger CreateFor(Type type, string loggerName = "MyDefaultLogger");
    }
}
