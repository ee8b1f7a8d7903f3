/*
 * Contract for a sink that receives each timestamped, leveled log line.
 */
using System;

namespace Shared.Debug.Interfaces;

public interface ILogTarget
{
    void Log(DateTime time, LogLevel level, string output);
}
