using System.ComponentModel;

namespace C1.Silverlight.XapOptimizer.Analysis
{
    /// <summary>
    /// Reports the progress of one operation, scaled into the share of its parent operation that
    /// the operation stands for.
    /// </summary>
    public class ProgressHelper
    {
        private readonly int share;

        /// <summary>
        /// Initializes a helper whose reports cover the whole 0 to 100 scale.
        /// </summary>
        public ProgressHelper()
            : this(100)
        {
        }

        /// <summary>
        /// Initializes a helper whose reports come out as <paramref name="share"/> percent of the
        /// reported value; with a share of 75, a report of 100 raises 75.
        /// </summary>
        /// <param name="share">The share of the parent's scale, in percent.</param>
        public ProgressHelper(int share)
        {
            this.share = share;
        }

        /// <summary>
        /// Raised on each report, with the scaled value in ProgressPercentage.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Reports the progress of the operation, from 0 to 100.
        /// </summary>
        /// <param name="percentProgress">The progress on the operation's own scale.</param>
        public void ReportProgress(int percentProgress)
        {
            var handler = this.ProgressChanged;
            if (handler != null)
            {
                handler(this, new ProgressChangedEventArgs(percentProgress * this.share / 100, null));
            }
        }
    }
}
