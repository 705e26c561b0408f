// Stand-in for the host CAD program's publishing and plotting namespaces: the publisher's events
// for a sheet set (DsdData), with the private sections that carry data from the foreground to the
// background publishing process.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.PlottingServices;

namespace Autodesk.AutoCAD.Publishing
{
    public delegate void AboutToBeginBackgroundPublishingEventHandler(object sender, AboutToBeginBackgroundPublishingEventArgs e);
    public delegate void AboutToBeginPublishingEventHandler(object sender, AboutToBeginPublishingEventArgs e);
    public delegate void BeginPublishingSheetEventHandler(object sender, BeginPublishingSheetEventArgs e);
    public delegate void AboutToEndPublishingEventHandler(object sender, PublishEventArgs e);
    public delegate void EndPublishEventHandler(object sender, PublishEventArgs e);
    public delegate void CancelledOrFailedPublishingEventHandler(object sender, PublishEventArgs e);

    public class PublishEventArgs : EventArgs { }

    public class AboutToBeginBackgroundPublishingEventArgs : EventArgs
    {
        readonly Dictionary<string, Hashtable> m_sections;
        internal AboutToBeginBackgroundPublishingEventArgs(DsdData data, Dictionary<string, Hashtable> sections) { DsdData = data; m_sections = sections; }
        public DsdData DsdData { get; }
        public void WritePrivateSection(string name, IDictionaryEnumerator values)
        {
            var section = new Hashtable();
            while (values.MoveNext())
                section[values.Key] = values.Value;
            m_sections[name] = section;
        }
    }

    public class AboutToBeginPublishingEventArgs : EventArgs
    {
        readonly Dictionary<string, Hashtable> m_sections;
        internal AboutToBeginPublishingEventArgs(DsdData data, Dictionary<string, Hashtable> sections) { DsdData = data; m_sections = sections; }
        public DsdData DsdData { get; }
        public IDictionaryEnumerator ReadPrivateSection(string name)
            => (m_sections.TryGetValue(name, out var section) ? section : new Hashtable()).GetEnumerator();
    }

    public class BeginPublishingSheetEventArgs : EventArgs
    {
        internal BeginPublishingSheetEventArgs(DsdEntry entry) { DsdEntry = entry; }
        public DsdEntry DsdEntry { get; }
    }

    public class Publisher
    {
        public event AboutToBeginBackgroundPublishingEventHandler AboutToBeginBackgroundPublishing;
        public event AboutToBeginPublishingEventHandler AboutToBeginPublishing;
        public event BeginPublishingSheetEventHandler BeginPublishingSheet;
        public event AboutToEndPublishingEventHandler AboutToEndPublishing;
        public event EndPublishEventHandler EndPublish;
        /// <summary>
        /// CancelledOrFailedPublishing is never raised by this stub, whereas the host raises it
        /// when a publish job is cancelled or fails.
        /// </summary>
        public event CancelledOrFailedPublishingEventHandler CancelledOrFailedPublishing;

        /// <summary>
        /// Publishes the sheets as the host does. In the foreground the events run in this process;
        /// in background mode the foreground part raises AboutToBeginBackgroundPublishing and the
        /// background process (runInBackground, run with Application.IsInBackgroundMode set by
        /// the caller) sees the sections written there.
        /// </summary>
        public void Publish(DsdData data, bool background, Action<Action> runInBackground = null)
        {
            var sections = new Dictionary<string, Hashtable>();
            if (background)
            {
                AboutToBeginBackgroundPublishing?.Invoke(this, new AboutToBeginBackgroundPublishingEventArgs(data, sections));
                // With background set but no runInBackground given, the sheets run here in the
                // same process right after the background event, whereas the host runs background
                // publishing in a separate process.
                if (runInBackground != null)
                {
                    runInBackground(() => RunSheets(data, sections));
                    return;
                }
            }
            RunSheets(data, sections);
        }

        void RunSheets(DsdData data, Dictionary<string, Hashtable> sections)
        {
            AboutToBeginPublishing?.Invoke(this, new AboutToBeginPublishingEventArgs(data, sections));
            foreach (DsdEntry entry in data.GetDsdEntryCollection())
                BeginPublishingSheet?.Invoke(this, new BeginPublishingSheetEventArgs(entry));
            AboutToEndPublishing?.Invoke(this, new PublishEventArgs());
            EndPublish?.Invoke(this, new PublishEventArgs());
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public class DsdEntry
    {
        public string DwgName { get; set; } = "";
        public string Layout { get; set; } = "Model";
        public string OriginalSheetPath { get; set; } = "";
    }

    public class DsdEntryCollection : List<DsdEntry> { }

    public class DsdData
    {
        readonly DsdEntryCollection m_entries = new DsdEntryCollection();
        public DsdEntryCollection GetDsdEntryCollection() => m_entries;
    }
}
