/*
 * Wraps NHibernate's stateless session, its transactions and its LINQ queries so that each
 * database call becomes a Task passed to IDbScheduler.Query. Each operation is built as an
 * unstarted Task whose body blocks on the NHibernate async call, and callers await the task the
 * scheduler returns. CreateSession opens the session and begins a transaction at once. Query<T>
 * then yields QueryableAsync chains: their shaping methods only compose the expression, and their
 * terminal methods hit the database. Close or DisposeAsync ends the transaction and then closes
 * the session, after which further use throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using Common.NHibernate;
using Dapper;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Id;
using NHibernate.Linq;
using NHibernate.Persister.Entity;

namespace DrateMex.Net.Client.Config.NHibernate
{
	/// <summary>
	/// Where, Select, OrderBy, Take, Skip, Distinct, GroupBy and Fetch each return a new wrapper
	/// over the extended IQueryable with the same scheduler and token, so no SQL runs until a
	/// terminal method such as ToList, Count or Delete is awaited.
	/// </summary>
	public class QueryableAsync<T> : IQueryableAsync<T>
	{
		protected IQueryable<T> _source;
		protected IDbScheduler _dbScheduler;
		protected CancellationToken _cancellationToken;

		public QueryableAsync(IDbScheduler dbScheduler, IQueryable<T> queryable, CancellationToken cancellationToken)
		{
			_dbScheduler = dbScheduler;
			_source = queryable;
			_cancellationToken = cancellationToken;
		}

		public virtual Task<bool> Any()
		{
			// The Task is created cold and handed to the scheduler; its body blocks on AnyAsync,
			// so the query runs wherever the scheduler runs that task.
			return _dbScheduler.Query(new Task<bool>(() => _source.AnyAsync(_cancellationToken).Result));
		}

		public virtual Task<bool> Any(Expression<Func<T, bool>> predicate)
		{
			return _dbScheduler.Query(new Task<bool>(() => _source.AnyAsync(predicate, _cancellationToken).Result));
		}

		public virtual Task<bool> All(Expression<Func<T, bool>> predicate)
		{
			return _dbScheduler.Query(new Task<bool>(() => _source.AllAsync(predicate, _cancellationToken).Result));
		}

		public virtual Task<int> Count()
		{
			return _dbScheduler.Query(new Task<int>(() => _source.CountAsync(_cancellationToken).Result));
		}

		public virtual Task<int> Count(Expression<Func<T, bool>> predicate)
		{
			return _dbScheduler.Query(new Task<int>(() => _source.CountAsync(predicate, _cancellationToken).Result));
		}
		
		public virtual Task<List<T>> ToList()
		{
			return _dbScheduler.Query(new Task<List<T>>(() => _source.ToListAsync(_cancellationToken).Result));
		}

		public virtual Task<T[]> ToArray()
		{
			// Materialises through ToListAsync and then copies the list into a new array of the
			// same length.
			return _dbScheduler.Query(new Task<T[]>(() => _source.ToListAsync(_cancellationToken).Result.ToArray()));
		}

		public virtual Task<T> First()
		{
			return _dbScheduler.Query(new Task<T>(() => _source.FirstAsync(_cancellationToken).Result));
		}

		public virtual Task<T> First(Expression<Func<T, bool>> predicate)
		{
			return _dbScheduler.Query(new Task<T>(() => _source.FirstAsync(predicate, _cancellationToken).Result));
		}

		public virtual Task<T> FirstOrDefault()
		{
			return _dbScheduler.Query(new Task<T>(() => _source.FirstOrDefaultAsync(_cancellationToken).Result));
		}

		public virtual Task<T> FirstOrDefault(Expression<Func<T, bool>> predicate)
		{
			return _dbScheduler.Query(new Task<T>(() => _source.FirstOrDefaultAsync(predicate, _cancellationToken).Result));
		}

		public virtual IQueryableAsync<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
		{
			return new QueryableAsync<TResult>(_dbScheduler, _source.Select(selector), _cancellationToken);
		}

		public virtual Task<T> Single()
		{
			return _dbScheduler.Query(new Task<T>(() => _source.SingleAsync(_cancellationToken).Result));
		}

		public virtual Task<T> Single(Expression<Func<T, bool>> predicate)
		{
			return _dbScheduler.Query(new Task<T>(() => _source.SingleAsync(predicate, _cancellationToken).Result));
		}

		public virtual Task<T> SingleOrDefault()
		{
			return _dbScheduler.Query(new Task<T>(() => _source.SingleOrDefaultAsync(_cancellationToken).Result));
		}

		public virtual Task<T> SingleOrDefault(Expression<Func<T, bool>> predicate)
		{
			return _dbScheduler.Query(new Task<T>(() => _source.SingleOrDefaultAsync(predicate, _cancellationToken).Result));
		}

		public virtual Task<TResult> Max<TResult>(Expression<Func<T, TResult>> selector)
		{
			return _dbScheduler.Query(new Task<TResult>(() => _source.MaxAsync(selector, _cancellationToken).Result));
		}

		public virtual Task<TResult> Min<TResult>(Expression<Func<T, TResult>> selector)
		{
			return _dbScheduler.Query(new Task<TResult>(() => _source.MinAsync(selector, _cancellationToken).Result));
		}

		public virtual Task<int> Delete()
		{
			// Issues a bulk DELETE built from the current query through NHibernate's LINQ DML; the
			// int is the affected row count and no entities are loaded.
			return _dbScheduler.Query(new Task<int>(() => _source.DeleteAsync(_cancellationToken).Result));
		}

		public virtual IQueryableAsync<T> Where(Expression<Func<T, bool>> predicate)
		{
			return new QueryableAsync<T>(_dbScheduler, _source.Where(predicate), _cancellationToken);
		}

		public virtual IFetchAsync<T, TRelated> Fetch<TRelated>(Expression<Func<T, TRelated>> relatedObjectSelector)
		{
			// Returns a FetchAsync so ThenFetch can continue the eager-load path from the fetched
			// relation.
			return new FetchAsync<T, TRelated>(_dbScheduler, _source.Fetch(relatedObjectSelector), _cancellationToken);
		}

		public virtual IFetchAsync<T, TRelated> FetchMany<TRelated>(Expression<Func<T, IEnumerable<TRelated>>> relatedObjectSelector)
		{
			return new FetchAsync<T, TRelated>(_dbScheduler, _source.FetchMany(relatedObjectSelector), _cancellationToken);
		}

		public virtual IOrderedQueryableAsync<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
		{
			return new OrderedQueryableAsync<T>(_dbScheduler, _source.OrderBy(keySelector), _cancellationToken);
		}

		public virtual IOrderedQueryableAsync<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
		{
			return new OrderedQueryableAsync<T>(_dbScheduler, _source.OrderByDescending(keySelector), _cancellationToken);
		}

		public virtual IQueryableAsync<T> Take(int count)
		{
			return new QueryableAsync<T>(_dbScheduler, _source.Take(count), _cancellationToken);
		}

		public virtual IQueryableAsync<T> Skip(int count)
		{
			return new QueryableAsync<T>(_dbScheduler, _source.Skip(count), _cancellationToken);
		}

		public virtual IQueryableAsync<T> Distinct()
		{
			return new QueryableAsync<T>(_dbScheduler, _source.Distinct(), _cancellationToken);
		}

		public virtual IQueryableAsync<IGrouping<TKey, T>> GroupBy<TKey>(Expression<Func<T, TKey>> keySelector)
		{
			return new QueryableAsync<IGrouping<TKey, T>>(_dbScheduler,
				_source.GroupBy(keySelector),
				_cancellationToken);
		}
	}

	/// <summary>
	/// Keeps the IOrderedQueryable typed so ThenBy and ThenByDescending can add secondary keys; the
	/// same object is the base _source, so terminal methods run the ordered query.
	/// </summary>
	public class OrderedQueryableAsync<T> : QueryableAsync<T>, IOrderedQueryableAsync<T>
	{
		protected IOrderedQueryable<T> _queryable;

		public OrderedQueryableAsync(IDbScheduler dbScheduler, IOrderedQueryable<T> queryable, CancellationToken cancellationToken)
			: base(dbScheduler, queryable, cancellationToken)
		{
			_queryable = queryable;
		}

		public virtual IOrderedQueryableAsync<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector)
		{
			return new OrderedQueryableAsync<T>(_dbScheduler,
				_queryable.ThenBy(keySelector),
				_cancellationToken);
		}

		public virtual IOrderedQueryableAsync<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
		{
			return new OrderedQueryableAsync<T>(_dbScheduler,
				_queryable.ThenByDescending(keySelector),
				_cancellationToken);
		}
	}

	public class FetchAsync<T, TFetch> : QueryableAsync<T>, IFetchAsync<T, TFetch>
	{
		/// <summary>
		/// Same instance as the base _source, held as INhFetchRequest so ThenFetch and
		/// ThenFetchMany are available.
		/// </summary>
		protected INhFetchRequest<T, TFetch> _queryable;

		public FetchAsync(IDbScheduler dbScheduler, INhFetchRequest<T, TFetch> queryable,
			CancellationToken cancellationToken) : base(dbScheduler, queryable, cancellationToken)
		{
			_queryable = queryable;
		}

		public virtual IFetchAsync<T, TRelated> ThenFetch<TRelated>(Expression<Func<TFetch, TRelated>> relatedObjectSelector)
		{
			return new FetchAsync<T, TRelated>(_dbScheduler,
				_queryable.ThenFetch(relatedObjectSelector),
				_cancellationToken);
		}

		public virtual IFetchAsync<T, TRelated> ThenFetchMany<TRelated>(Expression<Func<TFetch, IEnumerable<TRelated>>> relatedObjectSelector)
		{
			return new FetchAsync<T, TRelated>(_dbScheduler,
				_queryable.ThenFetchMany(relatedObjectSelector),
				_cancellationToken);
		}
	}

	public class SessionAsync : ISessionAsync, IAsyncDisposable
	{
		protected IDbScheduler _dbScheduler;
		protected ITransactionAsync _transaction;
		protected CancellationToken _cancellationToken;
		/// <summary>
		/// The constructor raises Level by one and DisposeAsync lowers it in a finally, so Level
		/// counts sessions created but not yet disposed; Close alone does not lower it.
		/// </summary>
		protected AsyncOperationIndicator _indicator;
		protected IStatelessSession _session;

		protected SessionAsync(IDbScheduler dbScheduler, IStatelessSession session,
			CancellationToken token = default(CancellationToken), AsyncOperationIndicator indicator = null)
		{
			_cancellationToken = token;
			_dbScheduler = dbScheduler;
			_indicator = indicator;
			_session = session;
			if (_indicator != null)
				_indicator.Level++;
		}

		/// <summary>
		/// Throws once Close has set _session to null, so Query, Save, Delete and the other members
		/// fail instead of using a closed session.
		/// </summary>
		protected virtual IStatelessSession Session {
			get {
				if (_session == null)
					throw new Exception("Сессия должна быть создана!");
				return _session;
			}
		}

		public virtual ITransactionAsync Transaction => _transaction;

		public virtual CancellationToken CancellationToken => _cancellationToken;

		/// <summary>
		/// If beginning the first transaction fails, the half-built session is disposed before the
		/// exception is rethrown; disposal rolls back, closes the session and undoes the indicator
		/// increment.
		/// </summary>
		public static async Task<ISessionAsync> CreateSession(IDbScheduler dbScheduler,
			CancellationToken token = default(CancellationToken),
			AsyncOperationIndicator indicator = null)
		{
			var session = await dbScheduler
				.Query(new Task<IStatelessSession>(() => dbScheduler.Factory.OpenStatelessSession()));
			var result = new SessionAsync(dbScheduler, session, token, indicator);
			try {
				await result.BeginTransaction();
			}
			catch {
				await result.DisposeAsync();
				throw;
			}
			return result;
		}

		public virtual async Task Close(bool rollback = false)
		{
			// The transaction is finished first so its commit or rollback happens while the
			// session is still open; the session is then closed, disposed and cleared inside a
			// scheduler task.
			if (_transaction?.IsActive == true)
				await _transaction.Close(rollback);

			await _dbScheduler.Query(new Task(() => {
				_session?.Close();
				_session?.Dispose();
				_session = null;
			}));
		}

		public async ValueTask DisposeAsync()
		{
			try {
				// Disposing rolls back a still-open transaction, so call Commit first to keep
				// changes.
				await Close(true);
			}
			finally {
				if (_indicator != null)
					_indicator.Level--;
			}
		}

		public virtual async Task<ITransactionAsync> BeginTransaction()
		{
			// Throws when the current transaction is active and reports WasCommitted as true.
			// Otherwise a previous transaction is closed with rollback=false, which commits it if
			// it is still open, before a new one starts.
			if (_transaction?.IsActive == true && _transaction?.WasCommitted != false)
				throw new Exception("Транзакция активна и не подтверждена!");

			if (_transaction != null)
				await _transaction.Close();

			_transaction = new TransactionAsync(_dbScheduler, Session.BeginTransaction(), _cancellationToken);
			await _transaction.Begin();
			return _transaction;
		}

		public virtual IQueryableAsync<T> Query<T>()
		{
			return new QueryableAsync<T>(_dbScheduler, Session.Query<T>(), _cancellationToken);
		}

		public virtual Task Save(object obj)
		{
			if (obj == null)
				throw new ArgumentException("Попытка сохранения пустого объекта");
			return Save(obj.GetType().AssemblyQualifiedName, obj);
		}

		public virtual Task Save(string entityName, object obj)
		{
			if (obj == null)
				throw new ArgumentException("Попытка сохранения пустого объекта");

			// Type.GetType with throwOnError true throws for an unknown name. An
			// assembly-qualified name (one containing a comma) is replaced by the type's FullName,
			// which then serves as the entity name for Get, Update and Insert.
			var type = Type.GetType(entityName, true);
			if (entityName.Contains(","))
				entityName = type.FullName;
			var objectClass = _dbScheduler.Factory.GetClassMetadata(type);
			var isUpdate = false;
			object id = null;
			if (objectClass.HasIdentifierProperty) {
				id = objectClass.GetIdentifier(obj);
				// The unsaved-id marker is the default of the identifier's CLR type: an empty
				// string for string ids, otherwise a new instance such as 0 for int. Example: id 0
				// gives isUpdate false and an insert; id 42 gives isUpdate true and a lookup
				// below.
				var emptyId = objectClass.IdentifierType.ReturnedClass == typeof(string)
					? string.Empty
					: Activator.CreateInstance(objectClass.IdentifierType.ReturnedClass);
				isUpdate = id != null && !emptyId?.Equals(id) == true;
			}

			return _dbScheduler.Query(new Task(() => {
				if (isUpdate) {
					// The stored Version is copied onto the object before updating. If no row with
					// that id exists, isUpdate turns false and the object is inserted with its
					// current id.
					var old = Session.GetAsync(entityName, id, _cancellationToken).Result;
					if (obj is IHasVersion current
						&& old is IHasVersion old1)
						current.Version = old1.Version;
					isUpdate = old != null;
				}

				if (isUpdate)
					Session.UpdateAsync(entityName, obj, _cancellationToken).Wait();
				else
					Session.InsertAsync(entityName, obj, _cancellationToken).Wait();
			}));
		}

		public virtual Task Delete(object obj)
		{
			var type = obj.GetType();
			var objectClass = _dbScheduler.Factory.GetClassMetadata(type);
			var resetId = false;
			object defValue = null;

			// For ids not produced by the Assigned generator, the id is reset after the delete to
			// its type's default (0 for int). A later Save of the same object then sees an unsaved
			// id and inserts it.
			if (objectClass.HasIdentifierProperty) {
				if (objectClass is AbstractEntityPersister persister
					&& persister.IdentifierGenerator.GetType() != typeof(Assigned)) {
					defValue = Activator.CreateInstance(objectClass.IdentifierType.ReturnedClass);
					resetId = true;
				}
			}

			return _dbScheduler.Query(new Task(() => {
				Session.DeleteAsync(obj, _cancellationToken).Wait();
				if (resetId)
					objectClass.SetIdentifier(obj, defValue);
			}));
		}

		public virtual Task Refresh(object obj)
		{
			return _dbScheduler.Query(new Task(() => {
				Session.RefreshAsync(obj, _cancellationToken).Wait();
			}));
		}

		public virtual ISessionImplementor GetSessionImplementation()
		{
			return Session.GetSessionImplementation();
		}

		public virtual Task<int> Execute(string sql, object param = null)
		{
			return _dbScheduler.Query(new Task<int>(() => {
				// The command exists only so the NHibernate transaction can enlist it. Its
				// Transaction is passed to Dapper, so the raw SQL runs inside the session's
				// transaction, and the result is Dapper's affected-row count.
				using (var cmd = Session.Connection.CreateCommand()) {
					Session.Transaction.Enlist(cmd);
					return Session.Connection.Execute(sql, param, cmd.Transaction);
				}
			}));
		}

		public async Task Commit()
		{
			if (Transaction != null)
				await Transaction.Commit();
		}
	}

	public static class SessionAsyncExt
	{
		public static async Task SaveNotNull(this ISessionAsync sessionAsync, object entity)
		{
			if (entity != null)
				await sessionAsync.Save(entity);
		}

		public static Task DeleteEach<T>(this ISessionAsync sessionAsync)
		{
			// Bulk-deletes every row of T through Query<T>().Delete(); unlike Delete(object), no
			// in-memory identifiers are reset.
			return sessionAsync.Query<T>().Delete();
		}

		public static async Task DeleteEach<T>(this ISessionAsync sessionAsync, IEnumerable<T> items)
		{
			// Null or empty input returns at once. Otherwise all deletes are started together and
			// awaited with Task.WhenAll, which faults if any of them fails.
			if (items == null || !items.Any())
				return;
			await Task.WhenAll(items.Select(i => sessionAsync.Delete(i)).ToArray());
		}

		public static async Task SaveEach<T>(this ISessionAsync sessionAsync, IEnumerable<T> items)
		{
			if (items == null || !items.Any())
				return;
			await Task.WhenAll(items.Select(i => sessionAsync.Save(i)).ToArray());
		}

		public static async Task HideAll<T>(this ISessionAsync sessionAsync, IEnumerable<T> items) where T : BaseSync
		{
			if (items == null || !items.Any())
				return;
			// Calls Hide on each BaseSync item with this session, starting them all before any is
			// awaited.
			await Task.WhenAll(items.Select(i => i.Hide(sessionAsync)).ToArray());
		}
	}

	public class TransactionAsync : ITransactionAsync
	{
		protected IDbScheduler _dbScheduler;
		protected ITransaction _transaction;
		protected CancellationToken _cancellationToken;

		public TransactionAsync(IDbScheduler dbScheduler, ITransaction transaction,
			CancellationToken cancellationToken)
		{
			_dbScheduler = dbScheduler;
			_transaction = transaction;
			_cancellationToken = cancellationToken;
		}

		public Task Commit()
		{
			return _dbScheduler.Query(new Task(() => _transaction.CommitAsync(_cancellationToken).Wait()));
		}

		public Task Rollback()
		{
			return _dbScheduler.Query(new Task(() => _transaction.RollbackAsync(_cancellationToken).Wait()));
		}

		public Task Begin()
		{
			return _dbScheduler.Query(new Task(() => _transaction.Begin()));
		}

		/// <summary>
		/// A cleared transaction counts as inactive, so IsActive is false after Close.
		/// </summary>
		public bool IsActive => _transaction?.IsActive == true;
		public bool WasCommitted => _transaction.WasCommitted;
		public bool WasRolledBack => _transaction.WasRolledBack;

		public Task Close(bool rollback = false)
		{
			return _dbScheduler.Query(new Task(() => {
				// Only a transaction that is still open and neither committed nor rolled back is
				// finished here: rollback true rolls it back and false commits it. It is then
				// disposed and cleared.
				if (_transaction.IsActive
					&& !_transaction.WasCommitted
					&& !_transaction.WasRolledBack) {
					if (rollback) {
						_transaction.RollbackAsync().Wait();
					}
					else {
						_transaction.CommitAsync().Wait();
					}
				}
				_transaction.Dispose();
				_transaction = null;
			}));
		}
	}
}
