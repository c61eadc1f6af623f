/*
 * Lists the kinds an entry can carry, from Debug to Fatal plus Event and Status.
 */
namespace LPRCore
{
    public enum EventTypeEnum
    {
        Debug, Information, Warning, Error, Fatal, Event, Status
    }
}
