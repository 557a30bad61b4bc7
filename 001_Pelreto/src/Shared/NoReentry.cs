using System;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared
{
    /// <summary>
    /// This is a general purpose helper singleton class used to prevent calling critical functions or events handlers from calling them self while already executing. The common pattern is:
    /// <code>lock (syncLock) { if (Reentry.IsInProgress) return; using (Reentry.Enter()) { ... } }</code>
    /// </summary>
    internal sealed class NoReentry : IDisposable  // design: mutable object despite being sealed (reused at multiple places and only two properties and methods are used, no need to allocate anything)
    {
        private volatile bool isInProgress;
        
        #region Props - Determines whether a call is in progress.
        internal bool IsInProgress { get { return this.isInProgress; } }
        #endregion

        #region Method - Marks that a call is now in progress, and must be disposed when it is over. Throws CodeException if inner state machine error.
        /// <summary>
        /// Entering twice without disposing throws instead of nesting, so each Enter must be paired
        /// with exactly one Dispose, typically through a using block.
        /// </summary>
        internal IDisposable Enter()
        {
            if (this.isInProgress) throw new CodeException("AAJF");
            this.isInProgress = true;
            return this;
        }
        #endregion

        /// <summary>
        /// Disposing when no call is in progress throws, so a double Dispose is caught rather than
        /// silently clearing a flag another caller set.
        /// </summary>
        public void Dispose()
        {
            if (!this.isInProgress) throw new CodeException("AAJE");
            this.isInProgress = false;
        }
    }
}
