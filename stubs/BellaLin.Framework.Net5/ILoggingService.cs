// Stand-in for BellaLin.Framework.Net5 (the maker's framework library, not served by any registry):
// the logging interface the product's classes write to.
namespace BellaLin.Framework.Net5.Interfaces
{
    public interface ILoggingService
    {
        void Debug(string message);

        void Warn(string message);

        void Error(string message);

        void Error(Exception exception);
    }
}
