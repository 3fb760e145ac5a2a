// Stand-in for the game: colony alerts. An alert dec names its worker class (field workerClass in
// the XML); the game asks each worker every frame whether its alert shows, and a click on a shown
// alert goes to the worker.
using System;
using System.Linq;

namespace Ascent.UI
{
    public class AlertDec : global::Dec.Dec
    {
        public Type workerClass;
        private AlertWorker worker;

        public AlertWorker Worker => worker ??= workerClass == null ? null : (AlertWorker)Activator.CreateInstance(workerClass);

        /// <summary>Whether the alert showed at the last poll.</summary>
        public bool Displayed { get; private set; }

        /// <summary>The player clicks the alert: only a shown one answers.</summary>
        public void Click()
        {
            if (Displayed) Worker.OnClick();
        }

        /// <summary>The frame's poll of every alert.</summary>
        internal static void PollAll()
        {
            foreach (AlertDec d in global::Dec.Database<AlertDec>.List.ToList())
            {
                try { d.Displayed = d.Worker != null && d.Worker.ShouldDisplay(); }
                catch { d.Displayed = false; }
            }
        }
    }

    public abstract class AlertWorker
    {
        public abstract bool ShouldDisplay();

        public virtual void OnClick() { }
    }
}
