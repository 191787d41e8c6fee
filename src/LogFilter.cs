using System;
using System.Security;
using System.Security.Permissions;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// Pair of filters applied to application and infrastructure messages.
    /// </summary>
    [Serializable]
    public class LogFilter
    {
        #region Constructors/destructors
        public LogFilter()
        {
            applicationMsgFilter = null;
            infrastructureMsgFilter = null;
        }
        #endregion

        #region Properties
        /// <summary>
        /// FilterExpression applied to application messages.
        /// </summary>
        public FilterExpression ApplicationMsgFilter
        {
            get { return applicationMsgFilter; }
            set { applicationMsgFilter = value; }
        }

        /// <summary>
        /// FilterExpression applied to infratructure messages.
        /// </summary>
        public FilterExpression InfrastructureMsgFilter
        {
            get { return infrastructureMsgFilter; }
            set { infrastructureMsgFilter = value; }
        }

        /// <summary>
        /// Is this filter empty?
        /// </summary>
        internal bool IsEmptyFilter
        {
            // An empty filter has neither expression set; an expression that is set but invalid
            // does not count as empty.
            get { return null == applicationMsgFilter && null == infrastructureMsgFilter; }
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Clear internally set state after setting the filter on the log reader.
        /// </summary>
        internal void SetFilterApplied()
        {
            FilterExpression exp;
            exp = applicationMsgFilter;
            // Each side is cleared independently, and a null side is skipped.
            if (null != exp)
                exp.SetFilterApplied();
            exp = infrastructureMsgFilter;
            if (null != exp)
                exp.SetFilterApplied();
        }
        #endregion

        #region Private members
        private FilterExpression applicationMsgFilter;
        private FilterExpression infrastructureMsgFilter;
        #endregion
    }
}
