/*
 * Base for every logger: one Log overload takes plain text, the other an AuditLog record.
 */
using System.Web;

namespace BackEndTemplate.Logger
{
    public abstract class LogBase
    {
        protected readonly object lockObj = new object();

        public abstract void Log(string message);

        public abstract void Log(BackEndTemplate.App_Start.AuditLog Log);
    }
}
