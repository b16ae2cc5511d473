/*
 * Writes messages to the host plugin log through one shared instance, LogPrinter. The Full*
 * methods write only when the FullLog setting is on, while the others always write. Overloads that
 * take a source format the text as "source - message". The exception overloads differ in detail:
 * some pass the exception object to the log, others keep only a message.
 */
namespace Get.Front.WelteRix.Handlers
{
    internal class LogHandler
    {
        /// <summary>
        /// The shared instance used by callers; the class has no other fields, so every instance
        /// behaves the same.
        /// </summary>
        public static LogHandler LogPrinter = new LogHandler();

        public void FullInfo(string message)
        {
            // The setting is read on every call, so a change to it applies from the next call on.
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Info($"{message}");
        }

        public void FullInfo(string source, string message)
        {
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Info($"{source} - {message}");
        }

        public void FullWarn(string message)
        {
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Warn($"{message}");
        }

        public void FullWarn(string source, string message)
        {
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Warn($"{source} - {message}");
        }

        public void FullError(string message)
        {
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Error($"{message}");
        }

        public void FullError(string source, string message)
        {
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Error($"{source} - {message}");
        }

        /// <summary>
        /// Unlike Error(source, ex), this passes the exception object itself to the host log, with
        /// a fixed "Got error in" text.
        /// </summary>
        public void FullError(string source, System.Exception ex)
        {
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Error($"Got error in {source}.", ex);
        }

        public void FullError(string source, string message, System.Exception ex)
        {
            if (!Properties.Settings.Default.FullLog)
                return;

            Resto.Front.Api.PluginContext.Log.Error($"{source} - {message}", ex);
        }

        public void Info(string message)
        {
            Resto.Front.Api.PluginContext.Log.Info($"{message}");
        }

        public void Info(string source, string message)
        {
            Resto.Front.Api.PluginContext.Log.Info($"{source} - {message}");
        }

        public void Warn(string source, string message)
        {
            Resto.Front.Api.PluginContext.Log.Warn($"{source} - {message}");
        }

        public void Warn(string message)
        {
            Resto.Front.Api.PluginContext.Log.Warn($"{message}");
        }

        public void Error(string message)
        {
            Resto.Front.Api.PluginContext.Log.Error($"{message}");
        }

        public void Error(string source, string message)
        {
            Resto.Front.Api.PluginContext.Log.Error($"{source} - {message}");
        }

        /// <summary>
        /// Logs only one message: the inner exception's if there is one, otherwise the exception's
        /// own. The stack trace and any deeper inner exceptions are dropped.
        /// </summary>
        public void Error(string source, System.Exception ex)
        {
            Resto.Front.Api.PluginContext.Log.Error($"{source} - {(ex.InnerException != null ? ex.InnerException.Message : ex.Message)}");
        }

        /// <summary>
        /// Uses the same message selection as above, appended on a new line after the caller's
        /// message.
        /// </summary>
        public void Error(string source, string message, System.Exception ex)
        {
            Resto.Front.Api.PluginContext.Log.Error($"{source} - {message}.\n{(ex.InnerException != null ? ex.InnerException.Message : ex.Message)}");
        }

        /// <summary>
        /// ex.ToString() includes the type, message, stack trace and inner exceptions, so this is
        /// the most detailed form that is always written.
        /// </summary>
        public void Error(System.Exception ex)
        {
            Resto.Front.Api.PluginContext.Log.Error($"{ex}");
        }
    }
}
