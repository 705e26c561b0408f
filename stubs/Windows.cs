// Stand-in for the host's window and task-dialog namespaces. A task dialog shows nothing: the
// answer (the id of the button the user would press) is set beforehand by the caller, as the
// user's click would be, and each dialog shown is recorded.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}

namespace Autodesk.Windows
{
    public class TaskDialog
    {
        static readonly Dictionary<string, Queue<int>> s_answers = new Dictionary<string, Queue<int>>();

        /// <summary>Each dialog shown: its id and the parameters it was filled with.</summary>
        public static List<KeyValuePair<string, IDictionary<string, string>>> Shown { get; } = new List<KeyValuePair<string, IDictionary<string, string>>>();

        /// <summary>The button the user will press the next time this dialog shows (the last one set repeats).</summary>
        public static void SetAnswer(string dialogId, params int[] buttonIds)
        {
            s_answers[dialogId] = new Queue<int>(buttonIds);
        }

        public static void ClearAnswers()
        {
            s_answers.Clear();
            Shown.Clear();
        }

        readonly string m_id;
        readonly IDictionary<string, string> m_parameters;
        TaskDialog(string id, IDictionary<string, string> parameters) { m_id = id; m_parameters = parameters; }

        public static TaskDialog CreateFromFile(string source, string dialogId, IDictionary<string, string> parameters)
            => new TaskDialog(dialogId, parameters);

        /// <summary>Returns the id of the button pressed; 0 when no answer was set (the dialog was closed).</summary>
        public int Show(IntPtr owner)
        {
            Shown.Add(new KeyValuePair<string, IDictionary<string, string>>(m_id, m_parameters));
            if (!s_answers.TryGetValue(m_id, out var answers) || answers.Count == 0)
                return 0;
            return answers.Count > 1 ? answers.Dequeue() : answers.Peek();
        }
    }
}
