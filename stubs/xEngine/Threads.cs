// Stand-in for the maker's xEngine.Framework threading helpers and parameter dictionary.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace xEngine.Framework
{
    /// <summary>Runs a handler on a background thread, handing it the event that asks it to exit.</summary>
    public class ThreadProcImpl
    {
        readonly ManualResetEvent m_exit = new ManualResetEvent(false);

        public static ThreadProcImpl CreateThread(Action<ManualResetEvent> threadProc)
        {
            var impl = new ThreadProcImpl();
            new Thread(() => threadProc(impl.m_exit)) { IsBackground = true }.Start();
            return impl;
        }
    }

    /// <summary>A thread-safe queue.</summary>
    public class SyncList<T>
    {
        readonly Queue<T> m_items = new Queue<T>();

        public bool isEmpty { get { lock (m_items) return m_items.Count == 0; } }

        public void Add(T item) { lock (m_items) m_items.Enqueue(item); }

        public T Next() { lock (m_items) return m_items.Dequeue(); }
    }

    public class xParamDictionary : Dictionary<string, string>
    {
        public string ParamString(string key, string defaultValue)
        {
            return TryGetValue(key, out string value) && value != null ? value : defaultValue;
        }

        public int ParamInt(string key, string defaultValue)
        {
            return int.Parse(ParamString(key, defaultValue), CultureInfo.InvariantCulture);
        }

        public ushort ParamUShort(string key, string defaultValue)
        {
            return ushort.Parse(ParamString(key, defaultValue), CultureInfo.InvariantCulture);
        }
    }

    public static class ConvertExtensions
    {
        public static DateTime ToDateTime(this string value, string format)
        {
            return DateTime.ParseExact(value, format, CultureInfo.InvariantCulture);
        }

        public static DateTime ToDate(this string value, string format)
        {
            // The date part of a date-and-time format reads a date alone.
            return DateTime.ParseExact(value, format.Split(' ')[0], CultureInfo.InvariantCulture);
        }
    }
}
