using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace FenroMex.Tests
{
    /// <summary>
    /// WinForms in tests (under Xvfb): the test's thread creates the controls and pumps their
    /// messages while it waits for work done in the background.
    /// </summary>
    public static class WinFormsHelper
    {
        /// <summary>
        /// Pumps Application.DoEvents until the condition holds or the timeout passes; returns
        /// whether it holds.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
