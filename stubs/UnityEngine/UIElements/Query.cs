// Stand-in for Unity (UnityEngine.UIElements): UQuery (Q, Query<T>().ToList/ForEach/First) over the hierarchy (the element itself
// included, depth first), and the element scheduler (schedule.Execute...), run by the host once a frame on panel (unscaled) time.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return new UQueryBuilder<T>(e).Name(name).Class(className);
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement m_Root;
        List<string> m_Names, m_Classes;

        public UQueryBuilder(VisualElement visualElement) { m_Root = visualElement; m_Names = null; m_Classes = null; }

        public UQueryBuilder<T> Name(string name) { if (!string.IsNullOrEmpty(name)) (m_Names ??= new List<string>()).Add(name); return this; }
        public UQueryBuilder<T> Class(string classname) { if (!string.IsNullOrEmpty(classname)) (m_Classes ??= new List<string>()).Add(classname); return this; }
        /// <summary>
        /// Build returns the builder itself in this stub, whereas Unity's Build produces a separate
        /// UQueryState&lt;T&gt;. Here First, ToList and ForEach are called straight on the builder.
        /// </summary>
        public UQueryBuilder<T> Build() => this;

        bool Matches(VisualElement e)
        {
            if (!(e is T)) return false;
            if (m_Names != null) foreach (var n in m_Names) if (e.name != n) return false;
            if (m_Classes != null) foreach (var c in m_Classes) if (!e.ClassListContains(c)) return false;
            return true;
        }

        void Collect(VisualElement e, List<T> into, bool firstOnly)
        {
            if (firstOnly && into.Count > 0) return;
            if (Matches(e)) { into.Add((T)e); if (firstOnly) return; }
            foreach (var c in e.childList.ToArray()) { Collect(c, into, firstOnly); if (firstOnly && into.Count > 0) return; }
        }

        public List<T> ToList() { var list = new List<T>(); if (m_Root != null) Collect(m_Root, list, false); return list; }
        public void ToList(List<T> results) => results.AddRange(ToList());
        public T First() { var list = new List<T>(); if (m_Root != null) Collect(m_Root, list, true); return list.Count > 0 ? list[0] : null; }
        public void ForEach(Action<T> funcCall) { foreach (var e in ToList()) funcCall(e); }
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) { var r = new List<T2>(); foreach (var e in ToList()) r.Add(funcCall(e)); return r; }
    }

    // ---- Scheduler ----
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    /// <summary>
    /// Only element, Resume, Pause and Every are declared here. Unity's item also has isActive,
    /// ExecuteLater, StartingIn, Until and ForDuration. As a result, the delay, stop condition and
    /// duration that RunAll checks keep their defaults of zero, none and -1 in this stub.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    sealed class ElementScheduler : IVisualElementScheduler
    {
        readonly VisualElement m_Element;
        internal ElementScheduler(VisualElement element) { m_Element = element; }
        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => ScheduledItem.Add(m_Element, timerUpdateEvent);
        public IVisualElementScheduledItem Execute(Action updateEvent) => ScheduledItem.Add(m_Element, updateEvent == null ? null : new Action<TimerState>(_ => updateEvent()));
    }

    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> s_Items = new List<ScheduledItem>();
        internal static long NowMs => (long)(Time.unscaledTime * 1000.0);

        readonly Action<TimerState> m_Action;
        long m_Start, m_Delay, m_Interval, m_Duration = -1, m_LastRun = -1;
        Func<bool> m_Until;
        bool m_Active;
        public VisualElement element { get; }

        ScheduledItem(VisualElement element, Action<TimerState> action) { this.element = element; m_Action = action; m_Start = NowMs; }

        internal static ScheduledItem Add(VisualElement element, Action<TimerState> action)
        {
            var item = new ScheduledItem(element, action);
            item.Resume();
            return item;
        }

        public void Resume() { if (m_Active) return; m_Active = true; if (!s_Items.Contains(this)) s_Items.Add(this); }
        public void Pause() { m_Active = false; s_Items.Remove(this); }
        public IVisualElementScheduledItem Every(long intervalMs) { m_Interval = Math.Max(0, intervalMs); if (m_Interval == 0) m_Interval = 1; return this; }

        // Runs the items whose element is on a panel and whose time has come (once, or every interval until stopped).
        internal static void RunAll()
        {
            long now = NowMs;
            foreach (var item in s_Items.ToArray())
            {
                if (!item.m_Active || item.element == null || item.element.panel == null) continue;
                if (item.m_Until != null && item.m_Until()) { item.Pause(); continue; }
                if (item.m_Duration >= 0 && now - item.m_Start > item.m_Delay + item.m_Duration) { item.Pause(); continue; }
                long due = item.m_LastRun < 0 ? item.m_Start + item.m_Delay : item.m_LastRun + item.m_Interval;
                if (now < due) continue;
                var state = new TimerState { start = item.m_LastRun < 0 ? item.m_Start : item.m_LastRun, now = now };
                item.m_LastRun = now;
                if (item.m_Interval <= 0) item.Pause();
                try { item.m_Action?.Invoke(state); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}
