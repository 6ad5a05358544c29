/*
 * Wraps an NLog logger created for this class; the WriteLog overloads forward level and message,
 * and the exception overloads pass the exception through to NLog's Log(level, exception, message).
 */
using NLog;
using System.Data.SqlClient;

namespace DepoSevk
{
    public class Commander
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        public Commander()
        {
        }

        public void WriteLog(LogLevel loglevel, string Message)
        {
            this.logger.Log(loglevel, Message);
        }

        public void WriteLog(LogLevel loglevel, string Message, System.Exception ex)
        {
            this.logger.Log(loglevel, ex, Message);
        }

        public void WriteLog(LogLevel loglevel, string Message, SqlException ex)
        {
            this.logger.Log(loglevel, ex, Message);
        }
    }
}
