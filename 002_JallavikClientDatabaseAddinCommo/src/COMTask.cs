using ECtiClientLib;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace Jallavik.Client.DatabaseAddinCommons
{
    /// <summary>
    /// COM-visible task holder handed to the host's task list. DatabaseContact is a contact of its
    /// own from the start, so converters fill it in place.
    /// </summary>
    [ComVisible(true)]
    public class COMTask : IECOMTask
    {
        public string TaskID { get; set; }

        public string InstanceKey { get; set; }

        public string EntryIDDB { get; set; }

        public string EntryIDStore { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string CallPhoneNumber { get; set; }

        public string Creator { get; set; }

        public object Owners { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime DueDate { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime DateCompleted { get; set; }

        public int State { get; set; }

        public int Priority { get; set; }

        public int Privacy { get; set; }

        public int ReminderActive { get; set; }

        public DateTime ReminderTime { get; set; }

        public string ReminderFile { get; set; }

        public object DatabaseContact { get; } = new COMContact();
    }

    /// <summary>
    /// The task list handed to the host's task notify sink.
    /// </summary>
    [ComVisible(true)]
    public class COMTasksList : List<IECOMTask>, IECOMTasks
    {
        public void Add(object pTask)
        {
            base.Add((IECOMTask)pTask);
        }
    }
}
