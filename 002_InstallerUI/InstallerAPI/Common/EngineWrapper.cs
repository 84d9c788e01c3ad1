/*
 * Adapts the WiX Burn Engine to IEngineWrapper. String variables are read and written by name, and
 * every logging helper funnels into Log with a fixed LogLevel. Detect, Plan, Apply and Quit pass
 * straight through to the engine.
 */
using System;
using InstallerAPI.Enumeration;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerAPI.Common
{
    /// <summary>
    /// <see cref="IEngineWrapper"/> over WiX's <see cref="Engine"/>.
    /// </summary>
    public sealed class EngineWrapper : IEngineWrapper
    {
        private readonly Engine _engine;

        public EngineWrapper(Engine engine)
        {
            _engine = engine;
        }

        public string this[string name]
        {
            // A variable the engine does not hold reads as null, because Contains is checked
            // before the lookup.
            get => _engine.StringVariables.Contains(name) ? _engine.StringVariables[name] : null;
            set => _engine.StringVariables[name] = value;
        }

        public bool Contains(string name)
        {
            return _engine.StringVariables.Contains(name);
        }

        public void Log(LogLevel level, string message)
        {
            _engine.Log(level, message);
        }

        public void LogVerbose(string message)
        {
            Log(LogLevel.Verbose, message);
        }

        public void LogError(string message)
        {
            Log(LogLevel.Error, message);
        }

        public void LogInfo(string message)
        {
            Log(LogLevel.Standard, message);
        }

        public void LogSeverity(string message, Exception exception = null, SeverityLevel severity = SeverityLevel.Severity)
        {
            // The severity is written in general format ahead of the message, for example "[Info]
            // Setup started"; an exception is appended as its ToString text.
            var text = exception == null ? $"[{severity:G}] {message}" : $"[{severity:G}] {message} {exception}";
            // HasFlag means any value that carries the Error or Fatal flag logs as an error, even
            // when combined with other flags. Debug and Info need an exact match. Everything else,
            // such as the default Severity, goes out as verbose.
            if (severity.HasFlag(SeverityLevel.Error) || severity.HasFlag(SeverityLevel.Fatal))
            {
                Log(LogLevel.Error, text);
            }
            else if (severity == SeverityLevel.Debug)
            {
                Log(LogLevel.Debug, text);
            }
            else if (severity == SeverityLevel.Info)
            {
                Log(LogLevel.Standard, text);
            }
            else
            {
                Log(LogLevel.Verbose, text);
            }
        }

        public bool GetEngineLogLevel(out SeverityLevel level)
        {
            // Burn keeps its log level to itself: the messages are passed on and Burn drops those
            // below its level.
            level = SeverityLevel.Info;
            // Callers get false, so the Info in level is not a level read from the engine.
            return false;
        }

        public void Detect()
        {
            _engine.Detect();
        }

        public void Plan(LaunchAction action)
        {
            _engine.Plan(action);
        }

        public void Apply(IntPtr hwndParent)
        {
            _engine.Apply(hwndParent);
        }

        public void Quit(int exitCode)
        {
            _engine.Quit(exitCode);
        }
    }
}
