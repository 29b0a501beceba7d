/*
 * Lists how an alarm is answered; None is the default value.
 */
namespace VikingColonies.Core
{
    public enum AlarmAnswer
    {
        None,
        Alarm,
        Help
    }
}
