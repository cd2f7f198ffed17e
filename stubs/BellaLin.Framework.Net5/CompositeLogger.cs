// Stand-in for BellaLin.Framework.Net5 (the maker's framework library, not served by any registry):
// a logger that writes every entry to two other loggers.
using BellaLin.Framework.Net5.Interfaces;

namespace BellaLin.Framework.Net5.Logging
{
    public class CompositeLogger : ILoggingService
    {
        private readonly ILoggingService _first;
        private readonly ILoggingService _second;

        public CompositeLogger(ILoggingService first, ILoggingService second)
        {
            _first = first ?? throw new ArgumentNullException(nameof(first));
            _second = second ?? throw new ArgumentNullException(nameof(second));
        }

        public void Debug(string message)
        {
            _first.Debug(message);
            _second.Debug(message);
        }

        public void Warn(string message)
        {
            _first.Warn(message);
            _second.Warn(message);
        }

        public void Error(string message)
        {
            _first.Error(message);
            _second.Error(message);
        }

        public void Error(Exception exception)
        {
            _first.Error(exception);
            _second.Error(exception);
        }
    }
}
