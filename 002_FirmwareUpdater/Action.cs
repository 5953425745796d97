/*
 * Defines one step of an update run and the progress events it sends through a BackgroundWorker.
 * Entry stores the worker and reports an Entry event. Run reports Run events, each with a
 * percentage and optional text. Exit reports an Exit event carrying m_Result. A step stops the
 * whole run by throwing AbortException. Every notify helper uses m_Worker, and only Entry sets it,
 * so Entry has to be called before any of them.
 */
using System;
using System.ComponentModel;

namespace MELTETIX.FirmwareUpdater
{
    public abstract class Action
    {
        public readonly string Name;

        protected Instrument m_Instrument;
        protected BackgroundWorker m_Worker;
        /// <summary>
        /// Result text that Exit reports. Entry replaces the initial OK text with the running text,
        /// so a subclass that never sets it again reports the running text at Exit.
        /// </summary>
        protected string m_Result = FirmwareUpdater.Properties.Resources.MSG_OK;

        public Action(string name, Instrument instrument)
        {
            Name = name;
            m_Instrument = instrument;
        }

        virtual public void Entry(BackgroundWorker worker)
        {
            m_Worker = worker;
            m_Worker.ReportProgress(0, new EntryEventArgs(this));

            m_Result = FirmwareUpdater.Properties.Resources.MSG_RUNNING;
        }

        virtual public void Run() { }

        virtual public void Exit() { NotifyExitEvent(m_Result); }

        protected void NotifyEntryEvent()
        {
            m_Worker.ReportProgress(0, new EntryEventArgs(this));
        }

        protected void NotifyRunEvent(int counter)
        {
            m_Worker.ReportProgress(counter, new RunEventArgs(this));
        }

        protected void NotifyRunEvent(int counter, string message)
        {
            m_Worker.ReportProgress(counter, new RunEventArgs(this, message));
        }

        protected void NotifyExitEvent(string message)
        {
            m_Worker.ReportProgress(0, new ExitEventArgs(this, message));
        }

        protected void NotifyProgressEvent()
        {
            NotifyProgressEvent(0);
        }

        /// <summary>
        /// Reports every percentage from start up to 99 with a 10 ms pause after each. From 0 that
        /// is 100 reports and about one second of waiting.
        /// </summary>
        protected void NotifyProgressEvent(int start)
        {
            for(int i = start; i < 100; i++)
            {
                m_Worker.ReportProgress(i, new RunEventArgs(this));
                System.Threading.Thread.Sleep(10);
            }
        }

        public enum Event { Entry, Run, Exit };
        /// <summary>
        /// Payload passed as the ReportProgress user state. It is not derived from
        /// System.EventArgs; Code tells a receiver which subclass it holds, and ToString gives the
        /// text to show.
        /// </summary>
        public class EventArgs
        {
            public readonly Event Code;
            protected Action m_Action;
            public EventArgs(Action act, Event code)
            {
                Code = code;
                m_Action = act;
            }
        }
        //*******************************************************************
        public class EntryEventArgs : EventArgs
        {
            public EntryEventArgs(Action act) : base(act, Event.Entry) { }
            public override string ToString() { return m_Action.Name; }
        }
        //*******************************************************************
        public class RunEventArgs : EventArgs
        {
            private readonly string m_Message;
            public RunEventArgs(Action act) : base(act, Event.Run) { m_Message = null; }
            public RunEventArgs(Action act, string message) : base(act, Event.Run) { m_Message = message; }
            /// <summary>
            /// Null when the run event carries only a percentage.
            /// </summary>
            public override string ToString() { return m_Message; }
        }
        //*******************************************************************
        public class ExitEventArgs : EventArgs
        {
            private readonly string m_Message;
            public ExitEventArgs(Action act, string message) : base(act, Event.Exit) { m_Message = message; }
            public override string ToString() { return m_Message; }
        }
        //*******************************************************************
        public class AbortException : Exception
        {
            /// <summary>
            /// The step that threw, so a catcher can tell which step stopped the run. The message
            /// becomes Exception.Message.
            /// </summary>
            public readonly Action m_Action;
            public AbortException(Action act, string msg) : base(msg)
            {
                m_Action = act;
            }
        }
    }
}
