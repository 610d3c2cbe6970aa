using System;
using System.Linq;
using System.Linq.Expressions;

namespace Common.Tools
{
	// Builds a where-condition from alternatives: start with Predicate, add them with Or.
	public static class PredicateBuilder
	{
		// The query only fixes the element type; the start condition matches nothing.
		public static Expression<Func<T, bool>> Predicate<T>(IQueryable<T> query)
		{
			return x => false;
		}

		public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
		{
			var parameter = left.Parameters[0];
			var body = new ReplaceParameter(right.Parameters[0], parameter).Visit(right.Body);
			return Expression.Lambda<Func<T, bool>>(Expression.OrElse(left.Body, body), parameter);
		}

		private class ReplaceParameter : ExpressionVisitor
		{
			private readonly ParameterExpression from;
			private readonly ParameterExpression to;

			public ReplaceParameter(ParameterExpression from, ParameterExpression to)
			{
				this.from = from;
				this.to = to;
			}

			protected override Expression VisitParameter(ParameterExpression node)
			{
				return node == from ? to : base.VisitParameter(node);
			}
		}
	}
}
