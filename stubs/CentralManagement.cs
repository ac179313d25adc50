// Stand-in for the Central Management client, whose server is not rebuilt here.
// RegisterToEM parses the CM URL (a malformed one throws) and prints the registration instead of sending it.
using System;
using System.Threading.Tasks;
using CentralManagement.Common.Enums;

namespace CentralManagement.Common.Enums
{
    public enum ComponentRolesEnum { Consumer }

    public enum ComponentActionsEnum { Subscribed }
}

namespace CentralManagement.Common
{
    public enum CMLoggers { CommonErrorHandling }

    public static class CMLoggersExtensions
    {
        public static string DisplayName(this CMLoggers logger)
        {
            return logger.ToString();
        }
    }
}

namespace CentralManagement.Client
{
    public static class EMClientLogic
    {
        public static Task RegisterToEM(string cmUrl, ComponentRolesEnum role, ComponentActionsEnum action, string userId, object token, object details)
        {
            Uri cm = new Uri(cmUrl);
            Console.WriteLine("CM {0}: user {1} {2} as {3}", cm, userId, action, role);
            return Task.CompletedTask;
        }
    }
}
