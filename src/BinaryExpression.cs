/*
 * Combines two child filter expressions into one test and tracks whether anything in that subtree
 * has changed since the filter was last applied. Evaluation joins the children with AND or OR and
 * falls back to whichever side is present. Each setter raises the updated flag, IsUpdated combines
 * that flag with the children's, and SetFilterApplied clears it down the tree.
 */
using System;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// Generic binary filter expression.
    /// </summary>
    [Serializable]
    public class BinaryExpression : FilterExpression
    {
        public BinaryExpression(FilterExpression leftExpr, BinaryOperator op, FilterExpression rightExpr, FilterType filterType)
            : base(filterType)
        {
            m_lhs = leftExpr;
            m_rhs = rightExpr;
            m_binOp = op;
        }

        public FilterExpression Left
        {
            get { return m_lhs; }
            set
            {
                // The flag is raised only on an actual change, so assigning the same child again
                // does not mark the tree as updated.
                if (m_lhs != value)
                {
                    m_lhs = value;
                    m_updated = true;
                }
            }
        }

        public FilterExpression Right
        {
            get { return m_rhs; }
            set
            {
                if (m_rhs != value)
                {
                    m_rhs = value;
                    m_updated = true;
                }
            }
        }

        public BinaryOperator Operator
        {
            get { return m_binOp; }
            set
            {
                if (m_binOp != value)
                {
                    m_binOp = value;
                    m_updated = true;
                }
            }
        }

        public override ExpressionType ExpressionType { get { return ExpressionType.BinaryOperation; } }

        protected override bool InternalEvaluate(LogMessage msg)
        {
            FilterExpression lhs = m_lhs;
            if (null != lhs && null != m_rhs)
            {
                // Any operator other than AndOperator is evaluated as OR. Both operators
                // short-circuit, so the right side is skipped when the left side decides the
                // result.
                if (BinaryOperator.AndOperator == m_binOp)
                    return lhs.Evaluate(msg) && m_rhs.Evaluate(msg);
                return lhs.Evaluate(msg) || m_rhs.Evaluate(msg);
            }
            // With one side null, the other side is evaluated alone. With both null the result is
            // true, so the expression matches every message.
            if (null != lhs)
                return lhs.Evaluate(msg);
            return null != m_rhs ? m_rhs.Evaluate(msg) : true;
        }

        override internal void Visit(IFilterVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Whether this expression is properly initialized.
        /// </summary>
        override internal bool IsValid()
        {
            // Valid if at least one present side is valid, which fits evaluation skipping a null
            // side.
            return (null != m_lhs && m_lhs.IsValid())
                || (null != m_rhs && m_rhs.IsValid());
        }

        override internal void SetFilterApplied()
        {
            // Clears this node's flag, then asks each non-null child to clear its own, because
            // IsUpdated also reports changes in the children.
            m_updated = false;
            FilterExpression lhs = m_lhs;
            if(null != lhs)
                lhs.SetFilterApplied();
            FilterExpression rhs = m_rhs;
            if (null != rhs)
                rhs.SetFilterApplied();
        }

        override internal bool IsUpdated
        {
            get
            {
                if ((null != m_lhs && m_lhs.IsUpdated)
                || (null != m_rhs && m_rhs.IsUpdated))
                    return true;
                return m_updated;
            }
        }

        private FilterExpression m_lhs;
        private FilterExpression m_rhs;
        private BinaryOperator m_binOp;
    }
}
