using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace jalmevio.BusinessLayer
{
    public class DatabaseLoggerProvider : ILoggerProvider
    {
        private IConfiguration _Configuration;

        public DatabaseLoggerProvider(IConfiguration configuration)
        {
            _Configuration = configuration;
        }

        public ILogger CreateLogger(string categoryName)
        {
            DatabaseLogger result = new DatabaseLogger(categoryName);

            return result;
        }

        public void Dispose()
        {

        }
    }
}
