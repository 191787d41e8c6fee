using System;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// Whether an expression keeps the messages it matches or drops them.
    /// </summary>
    public enum FilterType
    {
        Include,
        Exclude
    }

    /// <summary>
    /// Operator joining the two sides of a BinaryExpression.
    /// </summary>
    public enum BinaryOperator
    {
        AndOperator,
        OrOperator
    }

    /// <summary>
    /// The kind of a FilterExpression.
    /// </summary>
    public enum ExpressionType
    {
        BinaryOperation,
        SeverityCategory,
        DateTime,
        ProcessThread,
        MessageText,
        OriginatorText
    }

    /// <summary>
    /// Visitor over the concrete filter expressions.
    /// </summary>
    internal interface IFilterVisitor
    {
        void Visit(BinaryExpression expr);
        void Visit(SeverityCategoryFilter expr);
        void Visit(DateTimeFilter expr);
        void Visit(ProcessThreadFilter expr);
        void Visit(MessageTextFilter expr);
        void Visit(OriginatorTextFilter expr);
    }

    /// <summary>
    /// Base of every filter expression.
    /// </summary>
    [Serializable]
    public abstract class FilterExpression
    {
        #region Construction
        protected FilterExpression(FilterType filterType)
        {
            m_filterType = filterType;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Whether matching messages are included or excluded.
        /// </summary>
        public FilterType FilterType { get { return m_filterType; } }

        /// <summary>
        /// The type of this expression.
        /// </summary>
        public abstract ExpressionType ExpressionType { get; }
        #endregion

        #region Public methods
        /// <summary>
        /// Whether the message passes this expression: an Exclude expression passes what it does
        /// not match.
        /// </summary>
        public bool Evaluate(LogMessage msg)
        {
            bool matches = InternalEvaluate(msg);
            return FilterType.Exclude == m_filterType ? !matches : matches;
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// The expression's actual evaluation logic.
        /// </summary>
        protected abstract bool InternalEvaluate(LogMessage msg);
        #endregion

        #region Internal methods
        internal abstract void Visit(IFilterVisitor visitor);

        internal abstract bool IsValid();

        internal virtual void SetFilterApplied()
        {
            m_updated = false;
        }

        internal virtual bool IsUpdated
        {
            get { return m_updated; }
        }
        #endregion

        #region Protected members
        /// <summary>
        /// Whether the expression changed since it was last applied.
        /// </summary>
        protected bool m_updated;
        #endregion

        #region Private members
        private FilterType m_filterType;
        #endregion
    }

    /// <summary>
    /// Filter expression on a single message field.
    /// </summary>
    [Serializable]
    public abstract class FieldExpression : FilterExpression
    {
        protected FieldExpression(FilterType filterType)
            : base(filterType)
        {
        }
    }
}
