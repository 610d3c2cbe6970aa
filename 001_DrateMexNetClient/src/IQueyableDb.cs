using System.Linq;

namespace DrateMex.Net.Client
{
	/// <summary>
	/// A source of LINQ queries over the database.
	/// </summary>
	public interface IQueyableDb
	{
		IQueryable<T> Query<T>();
	}
}
