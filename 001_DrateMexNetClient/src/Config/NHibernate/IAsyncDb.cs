/*
 * Async contracts for queries and sessions. The composing operators (Where, Select, OrderBy,
 * Fetch, Take, Skip, Distinct and GroupBy) return a new query object straight away. The ending
 * operators, such as ToList, Count, First, Max or Delete, return a Task that carries the result.
 * OrderBy and Fetch return narrower interfaces, so ThenBy and ThenFetch can only follow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using NHibernate.Engine;

namespace DrateMex.Net.Client.Config.NHibernate
{
	// The contracts of the classes in AsyncDb.cs, member for member.

	public interface IQueryableAsync<T>
	{
		Task<bool> Any();
		Task<bool> Any(Expression<Func<T, bool>> predicate);
		Task<bool> All(Expression<Func<T, bool>> predicate);
		Task<int> Count();
		Task<int> Count(Expression<Func<T, bool>> predicate);
		Task<List<T>> ToList();
		Task<T[]> ToArray();
		Task<T> First();
		Task<T> First(Expression<Func<T, bool>> predicate);
		Task<T> FirstOrDefault();
		Task<T> FirstOrDefault(Expression<Func<T, bool>> predicate);
		IQueryableAsync<TResult> Select<TResult>(Expression<Func<T, TResult>> selector);
		Task<T> Single();
		Task<T> Single(Expression<Func<T, bool>> predicate);
		Task<T> SingleOrDefault();
		Task<T> SingleOrDefault(Expression<Func<T, bool>> predicate);
		Task<TResult> Max<TResult>(Expression<Func<T, TResult>> selector);
		Task<TResult> Min<TResult>(Expression<Func<T, TResult>> selector);
		/// <summary>
		/// Unlike ISessionAsync.Delete, which takes one object, this Delete works on the whole
		/// query and yields an int.
		/// </summary>
		Task<int> Delete();
		IQueryableAsync<T> Where(Expression<Func<T, bool>> predicate);
		IFetchAsync<T, TRelated> Fetch<TRelated>(Expression<Func<T, TRelated>> relatedObjectSelector);
		/// <summary>
		/// FetchMany sets TFetch to the element type, so a following ThenFetch selects from one
		/// element, not from the collection.
		/// </summary>
		IFetchAsync<T, TRelated> FetchMany<TRelated>(Expression<Func<T, IEnumerable<TRelated>>> relatedObjectSelector);
		IOrderedQueryableAsync<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
		IOrderedQueryableAsync<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
		IQueryableAsync<T> Take(int count);
		IQueryableAsync<T> Skip(int count);
		IQueryableAsync<T> Distinct();
		IQueryableAsync<IGrouping<TKey, T>> GroupBy<TKey>(Expression<Func<T, TKey>> keySelector);
	}

	public interface IOrderedQueryableAsync<T> : IQueryableAsync<T>
	{
		IOrderedQueryableAsync<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector);
		IOrderedQueryableAsync<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
	}

	public interface IFetchAsync<T, TFetch> : IQueryableAsync<T>
	{
		IFetchAsync<T, TRelated> ThenFetch<TRelated>(Expression<Func<TFetch, TRelated>> relatedObjectSelector);
		IFetchAsync<T, TRelated> ThenFetchMany<TRelated>(Expression<Func<TFetch, IEnumerable<TRelated>>> relatedObjectSelector);
	}

	/// <summary>
	/// Since a session is IAsyncDisposable, it can be held with await using.
	/// </summary>
	public interface ISessionAsync : IAsyncDisposable
	{
		ITransactionAsync Transaction { get; }
		CancellationToken CancellationToken { get; }
		/// <summary>
		/// Close passes rollback as false unless told otherwise, and the transaction's Close takes
		/// the same flag.
		/// </summary>
		Task Close(bool rollback = false);
		Task<ITransactionAsync> BeginTransaction();
		IQueryableAsync<T> Query<T>();
		Task Save(object obj);
		Task Save(string entityName, object obj);
		Task Delete(object obj);
		Task Refresh(object obj);
		ISessionImplementor GetSessionImplementation();
		/// <summary>
		/// Execute runs SQL text with an optional parameter object, null by default, and yields an
		/// int.
		/// </summary>
		Task<int> Execute(string sql, object param = null);
		Task Commit();
	}

	public interface ITransactionAsync
	{
		Task Commit();
		Task Rollback();
		Task Begin();
		bool IsActive { get; }
		bool WasCommitted { get; }
		bool WasRolledBack { get; }
		Task Close(bool rollback = false);
	}
}
