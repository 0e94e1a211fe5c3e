/*
 * Base for events that appends every constructed instance to a static list kept separately for
 * each closed generic type. The constructor stamps a new Guid, the local time and the list index
 * at creation; History returns a copy of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace LorvoZa.Platforms.WinGDK
{
    public abstract class XEvent<TEvent>
    {
        private static readonly List<XEvent<TEvent>> _events = new();

        public Guid Id { get; }

        public int EventIndex { get; }

        public DateTime Timestamp { get; }

        public static XEvent<TEvent>[] History => XEvent<TEvent>._events.ToArray();

        protected XEvent()
        {
            this.Id = Guid.NewGuid();
            this.Timestamp = DateTime.Now;
            this.EventIndex = XEvent<TEvent>._events.Count;
            XEvent<TEvent>._events.Add(this);
        }
    }
}
