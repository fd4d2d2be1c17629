using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using Brireria.Base.Log;
using Config;
using Dapper;
using DB.DAL.DBModels;

namespace Brireria.Base.DB.DAL.DapperData
{
	/// <summary>
	/// 基于 Dapper 的单表访问。表名为实体类名去掉 "Entity" 后缀，主键为标注 [Key] 的属性，
	/// 列为与表中列同名（不区分大小写）的公共属性。出错时记录日志并返回 null / false / 0 / 空集合。
	/// </summary>
	/// <typeparam name="T">表实体</typeparam>
	public class DataAccessBase<T> where T : class
	{
		/// <summary>
		/// Computed once per closed generic type: MediaStoreEntity maps to table MediaStore, and
		/// DbVersionEntity maps to DbVersion.
		/// </summary>
		private static readonly string TableName = GetTableName();

		/// <summary>
		/// The first [Key] property, or null; methods that need a key then throw inside their try
		/// block and return their failure value.
		/// </summary>
		private static readonly PropertyInfo KeyProperty = typeof(T).GetProperties()
			.FirstOrDefault(p => p.GetCustomAttribute<KeyAttribute>() != null);

		/// <summary>
		/// 实体的可读公共属性；派生类用 new 隐藏的同名属性只取派生类的
		/// </summary>
		private static readonly List<PropertyInfo> Properties = typeof(T).GetProperties()
			.Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
			.GroupBy(p => p.Name)
			.Select(g => g.OrderByDescending(p => Depth(p.DeclaringType)).First())
			.ToList();

		private readonly string _dbPath;

		/// <summary>
		/// 使用默认数据库 CommonFolderHelper.DbPath
		/// </summary>
		public DataAccessBase() : this(CommonFolderHelper.DbPath)
		{
		}

		/// <param name="dbPath">数据库文件路径</param>
		public DataAccessBase(string dbPath)
		{
			_dbPath = dbPath;
		}

		/// <summary>
		/// 表中全部行；读取失败为 null
		/// </summary>
		public List<T> Entities
		{
			get
			{
				try
				{
					using var connection = DbConnectionFactory.Open(_dbPath);
					// ToList runs the query to completion before the using block disposes the
					// connection.
					return connection.Query<T>($"SELECT * FROM {Quote(TableName)};").ToList();
				}
				catch (Exception ex)
				{
					NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 读取全部失败", ex);
					return null;
				}
			}
		}

		/// <summary>
		/// 按主键取一行，不存在为 null
		/// </summary>
		public T SelectByPrimaryKey(object key)
		{
			try
			{
				using var connection = DbConnectionFactory.Open(_dbPath);
				var parameters = new DynamicParameters();
				parameters.Add("Key", SqlWhereBuilder.ToDbValue(key));
				return connection.QueryFirstOrDefault<T>(
					$"SELECT * FROM {Quote(TableName)} WHERE {Quote(GetKeyProperty().Name)} = @Key;", parameters);
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 按主键查询失败 key={key}", ex);
				return null;
			}
		}

		/// <summary>
		/// 按条件查询
		/// </summary>
		public IEnumerable<T> Select(Expression<Func<T, bool>> predicate)
		{
			try
			{
				var where = SqlWhereBuilder.Build(predicate);
				using var connection = DbConnectionFactory.Open(_dbPath);
				return connection.Query<T>($"SELECT * FROM {Quote(TableName)} WHERE {where.Sql};", where.Parameters).ToList();
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 条件查询失败", ex);
				return new List<T>();
			}
		}

		/// <summary>
		/// 插入一行；整数主键由数据库生成并写回实体
		/// </summary>
		/// <returns>插入的实体，失败为 null</returns>
		public T Insert(T entity)
		{
			try
			{
				using var connection = DbConnectionFactory.Open(_dbPath);
				// Integer keys are left to SQLite: the key column is left out of the insert and
				// the new row id is read back.
				var generatedKey = IsGeneratedKey();
				// Only properties with a matching table column are written; properties without a
				// column are skipped instead of causing an error.
				var columns = GetColumns(connection)
					.Where(p => !(generatedKey && p == KeyProperty))
					.ToList();
				var sql = $"INSERT INTO {Quote(TableName)} ({string.Join(", ", columns.Select(p => Quote(p.Name)))}) " +
						  $"VALUES ({string.Join(", ", columns.Select(p => "@" + p.Name))});";
				connection.Execute(sql, ToParameters(entity, columns));
				if (generatedKey)
				{
					// last_insert_rowid is tracked per connection, so it must run on the
					// connection that did the insert. For example, id 42 is read as a long and
					// converted to int 42 for an int key.
					var id = connection.ExecuteScalar<long>("SELECT last_insert_rowid();");
					KeyProperty.SetValue(entity, Convert.ChangeType(id, KeyProperty.PropertyType));
				}
				return entity;
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 插入失败", ex);
				return null;
			}
		}

		/// <summary>
		/// 按主键更新整行，并刷新更新时间
		/// </summary>
		/// <returns>是否有行被更新</returns>
		public bool Update(T entity)
		{
			try
			{
				var keyProperty = GetKeyProperty();
				if (entity is DBBaseEntity baseEntity)
				{
					// This is set before the parameters are built, so the new time is saved; it
					// stays set on the entity even if the update fails.
					baseEntity.UpdateTime = DateTime.Now;
				}

				using var connection = DbConnectionFactory.Open(_dbPath);
				var columns = GetColumns(connection);
				var sets = columns.Where(p => p != keyProperty).Select(p => $"{Quote(p.Name)} = @{p.Name}");
				var sql = $"UPDATE {Quote(TableName)} SET {string.Join(", ", sets)} WHERE {Quote(keyProperty.Name)} = @{keyProperty.Name};";
				// The key is left out of SET and appended for the WHERE parameter, and Distinct
				// keeps it from being added twice. With columns Uuid, Name and State and key Uuid,
				// this sets Name and State on the row whose Uuid matches.
				return connection.Execute(sql, ToParameters(entity, columns.Append(keyProperty).Distinct())) > 0;
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 更新失败", ex);
				return false;
			}
		}

		/// <summary>
		/// 按条件删除
		/// </summary>
		/// <returns>是否有行被删除</returns>
		public bool Delete(Expression<Func<T, bool>> predicate)
		{
			try
			{
				var where = SqlWhereBuilder.Build(predicate);
				using var connection = DbConnectionFactory.Open(_dbPath);
				// Returns false both when no row matched and when the delete failed.
				return connection.Execute($"DELETE FROM {Quote(TableName)} WHERE {where.Sql};", where.Parameters) > 0;
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 删除失败", ex);
				return false;
			}
		}

		/// <summary>
		/// 按条件计数
		/// </summary>
		public int Count(Expression<Func<T, bool>> predicate)
		{
			try
			{
				var where = SqlWhereBuilder.Build(predicate);
				using var connection = DbConnectionFactory.Open(_dbPath);
				// A failure also returns 0, the same as no matching rows.
				return connection.ExecuteScalar<int>($"SELECT COUNT(1) FROM {Quote(TableName)} WHERE {where.Sql};", where.Parameters);
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 计数失败", ex);
				return 0;
			}
		}

		/// <summary>
		/// 执行查询 SQL，列按名称映射到 TResult
		/// </summary>
		public IEnumerable<TResult> QueryBySql<TResult>(string sql, object param = null)
		{
			try
			{
				using var connection = DbConnectionFactory.Open(_dbPath);
				return connection.Query<TResult>(sql, param).ToList();
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 查询失败 sql={sql}", ex);
				return new List<TResult>();
			}
		}

		/// <summary>
		/// 执行写 SQL
		/// </summary>
		/// <returns>受影响行数，失败为 0</returns>
		public int ExecuteWriteSql(string sql, object param = null)
		{
			try
			{
				using var connection = DbConnectionFactory.Open(_dbPath);
				// Returns 0 both on failure and when no row was affected.
				return connection.Execute(sql, param);
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"{TableName} 执行失败 sql={sql}", ex);
				return 0;
			}
		}

		/// <summary>
		/// 实体中在表里有对应列的属性
		/// </summary>
		private static List<PropertyInfo> GetColumns(IDbConnection connection)
		{
			var names = connection.Query<string>($"SELECT name FROM pragma_table_info(@Table);", new { Table = TableName })
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			if (names.Count == 0)
			{
				throw new InvalidOperationException($"表 {TableName} 不存在");
			}
			// Names compare without regard to case, so the property FileSize matches a column
			// named filesize.
			return Properties.Where(p => names.Contains(p.Name)).ToList();
		}

		private static DynamicParameters ToParameters(T entity, IEnumerable<PropertyInfo> columns)
		{
			var parameters = new DynamicParameters();
			foreach (var property in columns)
			{
				parameters.Add(property.Name, SqlWhereBuilder.ToDbValue(property.GetValue(entity)));
			}
			return parameters;
		}

		private static PropertyInfo GetKeyProperty()
		{
			// Throws instead of returning null, so a missing [Key] shows up as a logged failure.
			return KeyProperty ?? throw new InvalidOperationException($"{typeof(T).Name} 没有 [Key] 属性");
		}

		/// <summary>
		/// 整数主键（INTEGER PRIMARY KEY）由数据库生成
		/// </summary>
		private static bool IsGeneratedKey()
		{
			var type = KeyProperty?.PropertyType;
			// Only int and long keys count as generated; string keys such as a Uuid must be set by
			// the caller.
			return type == typeof(int) || type == typeof(long);
		}

		private static string GetTableName()
		{
			var name = typeof(T).Name;
			// Only a trailing "Entity" is removed; any other name is used unchanged.
			return name.EndsWith("Entity") ? name.Substring(0, name.Length - "Entity".Length) : name;
		}

		private static int Depth(Type type)
		{
			var depth = 0;
			// Counts the type and each of its base types: object is 1, DBBaseEntity is 2 and
			// DbVersionEntity is 3. Properties uses this to keep the deepest declaration of each
			// property name.
			for (var t = type; t != null; t = t.BaseType)
			{
				depth++;
			}
			return depth;
		}

		private static string Quote(string name) => SqlWhereBuilder.Quote(name);
	}
}
