// Stand-in for the platform's contexts and log: the logged-in user comes from the host's data.
using System;
using Stubs;

namespace CaltaFen.Nep
{
    public class Context
    {
        public static RolContext GetRolContext(Context context)
        {
            return new RolContext { UserID = HostStore.Data.UserID, UserName = HostStore.Data.UserName };
        }

        public void LogOutsideTransaction(LogInfo log)
        {
            Console.Error.WriteLine("[{0}] {1}: {2} ({3}, {4})", log.Kind, log.Title, log.Detail, log.UserId, log.Module);
        }
    }

    /// <summary>The logged-in user's context.</summary>
    public class RolContext
    {
        public string UserID { get; set; }
        public string UserName { get; set; }
    }

    public enum LogKind
    {
        Err
    }

    public class LogInfo
    {
        public LogKind Kind;
        public string Title;
        public string Detail;
        public string UserId;
        public string Module;
    }

    public static class LogUtils
    {
        public static LogInfo NewLogInfo(LogKind kind, string title, string detail, string userId, string module)
        {
            return new LogInfo { Kind = kind, Title = title, Detail = detail, UserId = userId, Module = module };
        }
    }
}

namespace CaltaFen.Nep.Extensions { }

namespace CaltaFen.Framework { }
