/*
 * Supplies the logging framework with a new DatabaseLogger for each category name. Each logger
 * takes its level and data context from DatabaseLogger's static properties.
 */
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
            return new DatabaseLogger(categoryName);
        }

        public void Dispose()
        {

        }
    }
}
