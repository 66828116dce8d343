/*
 * Shape of the JSON body POSTed for a snooze: one integer snooze property.
 */
namespace KMenu
{
    public class SnoozeRequest
    {
        public int snooze { get; set; }
    }
}
