using Rendario.Logging;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// Converts a managed filter expression into the native expression the reader filters with.
    /// </summary>
    partial class FilterExpressionConverter
    {
        public unsafe void Visit(BinaryExpression expr)
        {
            m_lastExpr = LogReaderAPI.FilterExpression_New(expr);
        }

        public unsafe void Visit(SeverityCategoryFilter expr)
        {
            // The effective filter is null when no filtering is needed.
            FilterExpression effective = expr.CreateEffectiveFilter();
            m_lastExpr = null == effective ? null : LogReaderAPI.FilterExpression_New(effective);
        }

        public unsafe void Visit(DateTimeFilter expr)
        {
            m_lastExpr = LogReaderAPI.FilterExpression_New(expr);
        }

        public unsafe void Visit(ProcessThreadFilter expr)
        {
            m_lastExpr = LogReaderAPI.FilterExpression_New(expr);
        }

        public unsafe void Visit(MessageTextFilter expr)
        {
            m_lastExpr = LogReaderAPI.FilterExpression_New(expr);
        }

        public unsafe void Visit(OriginatorTextFilter expr)
        {
            m_lastExpr = LogReaderAPI.FilterExpression_New(expr);
        }
    }
}
