// Stand-in for BellaLin.Framework.Net5 (the maker's framework library, not served by any registry):
// named loggers on NLog's own LogFactory, so configuration set through LogManager and through
// LoggingProvider.LogFactory is one and the same.
using BellaLin.Framework.Net5.Interfaces;
using NLog;

namespace BellaLin.Framework.Net5.Logging
{
    public static class LoggingProvider
    {
        public static LogFactory LogFactory => LogManager.LogFactory;

        public static ILoggingService GetLogger(string name)
        {
            return new NLogLoggingService(LogFactory.GetLogger(name));
        }
    }

    internal sealed class NLogLoggingService : ILoggingService
    {
        private readonly Logger _logger;

        public NLogLoggingService(Logger logger)
        {
            _logger = logger;
        }

        public void Debug(string message)
        {
            _logger.Debug(message);
        }

        public void Warn(string message)
        {
            _logger.Warn(message);
        }

        public void Error(string message)
        {
            _logger.Error(message);
        }

        public void Error(Exception exception)
        {
            _logger.Error(exception, exception?.Message);
        }
    }
}
