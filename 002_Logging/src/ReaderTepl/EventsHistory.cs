namespace ReaderTepl
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Describes event in events history
    /// </summary>
    public sealed class HistoryEvent
    {
        /// <summary>
        /// Type of event
        /// </summary>
        public HistoryEventType Type { get; private set; }

        /// <summary>
        /// Message of event
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Time when the event has happened
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// Creates a new instance of the <see cref="HistoryEvent"/> class
        /// </summary>
        /// <param name="type">Type of event</param>
        /// <param name="message">Message of event</param>
        public HistoryEvent(HistoryEventType type, string message)
        {
            Type = type;
            Message = message;
            Time = DateTime.Now;
        }

        /// <summary>
        /// Checks whether the specified object is equal to current
        /// </summary>
        /// <param name="obj">The object to compare with the current object</param>
        /// <returns>true if the specified object is equal to current object</returns>
        public override bool Equals(object obj)
        {
            HistoryEvent evt = obj as HistoryEvent;
            if (evt == null)
                return base.Equals(obj);

            return Type == evt.Type && Message == evt.Message;
        }

        /// <summary>
        /// Returns the hash code for this instance
        /// </summary>
        /// <returns>A 32-bit signed integer hash code</returns>
        public override int GetHashCode()
        {
            return Type.GetHashCode() + (Message ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="HistoryEvent"/>
        /// </summary>
        /// <returns>Message of the current <see cref="HistoryEvent"/></returns>
        public override string ToString()
        {
            return (Message ?? string.Empty);
        }
    }

    /// <summary>
    /// Represents a history of events
    /// </summary>
    public class EventsHistory
    {
        private int baseIndex;
        private readonly int maxEvents = 256;
        private readonly List<HistoryEvent> events;

        public EventsHistory(int maxEvents)
        {
            if (maxEvents <= 0)
                throw new ArgumentOutOfRangeException("maxEvents");

            this.baseIndex = 0;
            this.maxEvents = maxEvents;
            this.events = new List<HistoryEvent>(maxEvents);
        }

        public IEnumerable<HistoryEvent> Events
        {
            get
            {
                lock (this)
                {
                    if (this.events.Count >= this.maxEvents)
                    {
                        int rightLen = this.maxEvents - this.baseIndex;
                        HistoryEvent[] events = new HistoryEvent[this.maxEvents];

                        this.events.CopyTo(this.baseIndex, events, 0, rightLen);
                        this.events.CopyTo(0, events, rightLen, this.baseIndex);

                        return events;
                    }

                    return new List<HistoryEvent>(this.events);
                }
            }
        }

        private void AddHistoryEvent(HistoryEvent historyEvent)
        {
            if (historyEvent == null)
                throw new ArgumentNullException("historyEvent");

            lock (this)
            {
                if (this.events.Count > 0 && this.events[(this.baseIndex + this.maxEvents - 1) % this.maxEvents].Equals(historyEvent))
                    return;

                if (this.events.Count < this.maxEvents)
                {
                    this.events.Add(historyEvent);
                }
                else
                {
                    this.events[this.baseIndex] = historyEvent;
                }

                if (++this.baseIndex >= this.maxEvents)
                    this.baseIndex = 0;
            }
        }

        public void Debug(string message)
        {
            this.AddHistoryEvent(new HistoryEvent(HistoryEventType.Debug, message));
        }

        public void Info(string message)
        {
            this.AddHistoryEvent(new HistoryEvent(HistoryEventType.Info, message));
        }

        public void Warning(string message)
        {
            this.AddHistoryEvent(new HistoryEvent(HistoryEventType.Warning, message));
        }

        public void Error(string message)
        {
            this.AddHistoryEvent(new HistoryEvent(HistoryEventType.Error, message));
        }
    }

    public enum HistoryEventType
    {
        Debug   = 0,
        Info    = 1,
        Warning = 2,
        Error   = 3
    }
}
