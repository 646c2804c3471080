// Stand-in for the monitoring service's Serilog sink (WriteTo.Stackify()): nothing is sent
// anywhere; each event is written as one line to the console, its level and rendered message.
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace StackifyLib
{
    public class StackifySink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            Console.WriteLine($"[{logEvent.Level}] {logEvent.RenderMessage()}{(logEvent.Exception == null ? "" : " " + logEvent.Exception.Message)}");
        }
    }

    public static class StackifySinkExtensions
    {
        public static LoggerConfiguration Stackify(this LoggerSinkConfiguration sinkConfiguration)
        {
            return sinkConfiguration.Sink(new StackifySink());
        }
    }
}
