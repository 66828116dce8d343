/*
 * Persisted per-day snooze record. Snooze stamps the current time, increments the count and stores
 * the duration, while Reset clears the count and the duration. IsResetNeeded compares today's date
 * with the date of SnoozeStarted, so any snooze or reset made on an earlier day triggers a fresh
 * count.
 */
using System;

namespace KMenu
{
    public class SnoozeStatus
    {
        public SnoozeStatus()
        {
            this.Reset();
        }

        public DateTime SnoozeStarted { get; set; }
        public int SnoozeCount { get; set; }
        public int SnoozeTime { get; set; }

        public bool IsResetNeeded()
        {
            DateTime now = System.DateTime.Today;
            return now != this.SnoozeStarted.Date;
        }

        public void Snooze(int snoozeTime)
        {
            this.SnoozeStarted = System.DateTime.Now;
            this.SnoozeCount += 1;
            this.SnoozeTime = snoozeTime;
        }

        public void Reset()
        {
            this.SnoozeStarted = System.DateTime.Now;
            this.SnoozeCount = 0;
            this.SnoozeTime = 0;
        }
    }
}
