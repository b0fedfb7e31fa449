using System;
using Crestron.DeviceDrivers.EntityModel.Logging;
using TriMesh.Core;

namespace TriMesh.CrestronHome
{
    /// <summary>
    /// <see cref="ILog"/> over the driver's controller logger. Carrier traffic (lines starting "TX " or
    /// "RX ") goes at <c>Trace</c>, other debug output at <c>Debug</c>. Never throws; a logging failure must
    /// not take the driver down with it.
    /// </summary>
    internal sealed class CrestronLog : ILog
    {
        private readonly DriverControllerLogger logger;
        private readonly string controllerId;

        public CrestronLog(DriverControllerLogger logger, string controllerId)
        {
            this.logger = logger;
            this.controllerId = controllerId;
        }

        public void Error(string text, Exception ex)
        {
            // Unlike Write, this has no IsEnabled check and passes text through a "{0}" format, so
            // braces in the text are never read as placeholders.
            if (logger == null) return;
            try { logger.Exception(controllerId, ex, "{0}", text); }
            catch (Exception) { }
        }

        public void Warn(string text) { Write(LogEntryLevel.Warning, text); }

        /// <summary>
        /// Loud goes out at Error level but carries no exception, unlike Error.
        /// </summary>
        public void Loud(string text) { Write(LogEntryLevel.Error, text); }

        public void Say(string text) { Write(LogEntryLevel.Info, text); }

        public void Debug(string text)
        {
            // Ordinal comparison keeps the prefix test culture-independent. A null text is not
            // counted as traffic, and Write then drops it.
            bool traffic = text != null && (text.StartsWith("TX ", StringComparison.Ordinal) || text.StartsWith("RX ", StringComparison.Ordinal));
            Write(traffic ? LogEntryLevel.Trace : LogEntryLevel.Debug, text);
        }

        private void Write(LogEntryLevel level, string text)
        {
            if (logger == null || text == null) return;
            // A level that is switched off is skipped before Log is called. Any exception from the
            // logger is swallowed here.
            try { if (logger.IsEnabled(controllerId, level)) logger.Log(controllerId, level, text); }
            catch (Exception) { }
        }
    }
}
