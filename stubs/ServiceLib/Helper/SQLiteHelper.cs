// Stand-in for the outside ServiceLib library: the database calls, handed on to sqlite-net-pcl.
using ServiceLib.Common;
using ServiceLib.Models;
using SQLite;

namespace ServiceLib.Helper;

public class SQLiteHelper
{
    private static readonly Lazy<SQLiteHelper> _instance = new(() => new SQLiteHelper());
    public static SQLiteHelper Instance => _instance.Value;

    private readonly SQLiteAsyncConnection _db;

    private SQLiteHelper()
    {
        var path = Utils.GetConfigPath("guiNDB.db");
        // Only these two tables are created, unlike ServiceLib's helper, which also creates tables
        // for its other models.
        using (var connection = new SQLiteConnection(path))
        {
            connection.CreateTable<ProfileItem>();
            connection.CreateTable<SubItem>();
        }
        _db = new SQLiteAsyncConnection(path);
    }

    public Task<int> InsertAsync(object item) => _db.InsertAsync(item);

    public Task<int> DeleteAsync(object item) => _db.DeleteAsync(item);

    public AsyncTableQuery<T> TableAsync<T>() where T : new() => _db.Table<T>();
}
