/*
 * Writes log entries to a database through the static DataContext and hands each write to a
 * background task, so logging calls do not wait for storage. The level and context are static and
 * apply to every logger. At the default level None, only entries logged at None pass, and nothing
 * is written until DataContext is set.
 */
using jalmevio.Data;
using Microsoft.Extensions.Logging;

namespace jalmevio.BusinessLayer
{
    public class DatabaseLogger : ILogger
    {
        private readonly string _categoryName;

        private Queue<Task> _queue = new Queue<Task>();
        private readonly SemaphoreSlim _QueueSemaphore = new SemaphoreSlim(1);

        public static LogLevel LogLevel { get; set; } = LogLevel.None;
        public static IDataContext? DataContext { get; set; } = null;

        public DatabaseLogger(string categoryName) { _categoryName = categoryName; }

        IDisposable? ILogger.BeginScope<TState>(TState state) { return null; }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel >= LogLevel && DataContext != null;
        }


        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            LoggingEntity data = new LoggingEntity()
            {
                Created = DateTime.UtcNow,
                Module = _categoryName,
                Severity = logLevel.ToString(),
                Message = formatter(state, exception) + (exception != null ? $"\n{exception.Message}\n{exception.StackTrace}" : string.Empty)
            };

            try
            {
                _QueueSemaphore.Wait();
                // Remove old tasks
                while (_queue.Count > 0 && _queue.Peek().IsCompleted)
                    _queue.Dequeue();

                // When 50 writes are pending, further entries are dropped without notice.
                if (_queue.Count < 50)
                    _queue.Enqueue(Task.Run(() => DataContext.Log(data)));
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to log to database: {e.Message}");
            }
            finally
            {
                _QueueSemaphore.Release();
            }
        }
    }
}
