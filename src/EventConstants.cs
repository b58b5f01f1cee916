/*
 * Names of the events written to the shared JSON event files as each event's name field.
 */
namespace MileTor
{
    internal static class EventConstants
    {
        public const string SHOW_EVENT = "show";

        public const string HIDE_EVENT = "hide";

        public const string CLOSE_EVENT = "close";

        public const string LOG_EVENT = "log";
    }
}
